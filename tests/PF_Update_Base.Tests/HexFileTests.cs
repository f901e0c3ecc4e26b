/*
 * Feeds Intel HEX text to ProcHexFile and checks where records land in MemFile, the version fields
 * read from 0x100, and the type check against PfInfo.PfTyp. A type 04 record sets the upper 16
 * address bits, so the data record at 0x0020 that follows ":020000040001F9" lands at 0x10020.
 */
using PF3_Update;
using PF_Update;
using Xunit;

namespace PF_Update_Base.Tests
{
    public class HexFileTests
    {
        // reset vector 12 34 56 78 at 0; version 2.5.7, type 1 (PF3), test flag 1 at 0x100;
        // AA BB at 0x10020 behind a type 04 record
        const string hex =
            ":020000040000FA\n" +
            ":0400000012345678E8\n" +
            ":0A01000002000500070001000100E5\n" +
            ":020000040001F9\n" +
            ":02002000AABB79\n" +
            ":00000001FF\n";

        [Fact]
        public void ProcHexFileFillsMemoryAndVersionAndChecksTheType()
        {
            using (var updater = new PfUpdate(""))
            {
                // The connected type is set before parsing because the file's type field is
                // checked against it.
                updater.PfInfo.PfTyp = PfType.PF3;
                Assert.True(updater.ProcHexFile(hex));

                Assert.Equal(0xAA, updater.MemFile[0x10020]);
                Assert.Equal(0xBB, updater.MemFile[0x10021]);
                // Nothing is stored at plain 0x20, which confirms the extended address was
                // applied.
                Assert.False(updater.MemFile.ContainsKey(0x20));
                Assert.Equal(2, updater.SwMajorFile);
                Assert.Equal(5, updater.SwMinorFile);
                Assert.Equal(7, updater.SwBuildFile);
                Assert.Equal(1, updater.IsTest);
                Assert.Equal(PfType.PF3, updater.SwFirmwareType);
                // no bootloader read yet: its start is 0, so the reset vector goes to -4..-1
                Assert.Equal(new byte[] { 0x12, 0x34, 0x56, 0x78 },
                    new[] { updater.MemFile[-4], updater.MemFile[-3], updater.MemFile[-2], updater.MemFile[-1] });
                // Address 0 holds bytes that the parser writes itself, not the file's 12 34 56 78.
                Assert.Equal(new byte[] { 0x01, 0xEF, 0x00, 0xF0 },
                    new[] { updater.MemFile[0], updater.MemFile[1], updater.MemFile[2], updater.MemFile[3] });

                updater.PfInfo.PfTyp = PfType.PF12Plus;
                // The same file is rejected once the connected type is PF12Plus, because the
                // file's type field is 1 (PF3).
                Assert.False(updater.ProcHexFile(hex));
            }
        }
    }
}
