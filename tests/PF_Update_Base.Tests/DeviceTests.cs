/*
 * Runs PfUpdate end to end against a SimulatedPhotometer that answers on the link named by Link.
 * Each test builds a fresh device and updater. The helpers keep the call order the updater needs:
 * FindPF locates the device, initProgrammUpdate enters the bootloader, and evNewMemPart counts
 * stored read replies so a test can wait on reads that complete later. Disposing the device
 * removes it, which lets a test check that a later FindPF fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Photometer;
using PF3_Update;
using PF_Update;
using Xunit;

namespace PF_Update_Base.Tests
{
    /// <summary>
    /// Tests in the "Device" collection run one after another, so only one simulated device exists
    /// at a time on the shared link path.
    /// </summary>
    [CollectionDefinition("Device", DisableParallelization = true)]
    public class DeviceCollection
    {
    }

    /// <summary>
    /// The library's jobs against the simulated photometer; run through stubs/serial-ports.sh so
    /// that the port list shows its link.
    /// </summary>
    [Collection("Device")]
    public class DeviceTests
    {
        /// <summary>
        /// The port name handed to the simulator, and the name FindPF is expected to report in
        /// PfInfo.Portname.
        /// </summary>
        const string Link = "/dev/ttyUSB0";

        static SimulatedPhotometer Device()
        {
            // A PF3 whose mainboard version must come back as 1.2.3, which the Version checks
            // below rely on.
            return new SimulatedPhotometer(PfType.PF3, 1, 2, 3, Link);
        }

        static int[] Version(PfUpdate updater)
        {
            // MBinfo is filled by FindPF, so this is only meaningful after a successful find; the
            // order is major, minor, build.
            MainboardInfo mb = updater.PfInfo.MBinfo;
            return new[] { mb.SwMajor, mb.SWMinor, mb.SWBuild };
        }

        // Counts evNewMemPart, raised once for each read reply stored.
        static Func<int, bool> CountParts(PfUpdate updater)
        {
            int parts = 0;
            // The increment is atomic and the read below is volatile, so the waiting test thread
            // sees counts from handlers raised elsewhere.
            updater.evNewMemPart += (s, e) => Interlocked.Increment(ref parts);
            // Waits up to 5 s for at least n parts and returns false on timeout; counting starts
            // at subscription, so call CountParts before the reads it should count.
            return n => SpinWait.SpinUntil(() => Volatile.Read(ref parts) >= n, 5000);
        }

        // As the program does it: find, then unlock; done when the device id read has come back.
        static void Unlock(PfUpdate updater)
        {
            Func<int, bool> parts = CountParts(updater);
            Assert.True(updater.FindPF());
            Assert.True(updater.initProgrammUpdate());
            // A true return from initProgrammUpdate alone is not waited on; the first stored
            // reply, the device id read, marks the bootloader as ready for further commands.
            Assert.True(parts(1));
        }

        [Fact]
        public void FindReportsTheDeviceAndNothingWithoutIt()
        {
            using (var updater = new PfUpdate(""))
            {
                using (Device())
                {
                    Assert.True(updater.FindPF());
                    Assert.True(updater.PfFound);
                    Assert.Equal(PfType.PF3, updater.PfInfo.PfTyp);
                    Assert.Equal(Link, updater.PfInfo.Portname);
                    Assert.Equal(new[] { 1, 2, 3 }, Version(updater));
                }
                // With the device disposed, FindPF must fail, clear PfFound and reset the type to
                // nD, so results from the earlier find are not kept.
                Assert.False(updater.FindPF());
                Assert.False(updater.PfFound);
                Assert.Equal(PfType.nD, updater.PfInfo.PfTyp);
            }
        }

        [Fact]
        public void UnlockReadsBootloaderInfoAndDeviceId()
        {
            using (var device = Device())
            using (var updater = new PfUpdate(""))
            {
                Unlock(updater);
                Assert.Equal("1.05", updater.BlVersion);
                Assert.Equal("PIC18", updater.PicType);
                // The two device id bytes are stored in MemConfig at 0x3FFFFE and 0x3FFFFF and
                // compared as a pair with the simulator's id.
                Assert.Equal(device.DeviceId, new[] { updater.MemConfig[0x3FFFFE], updater.MemConfig[0x3FFFFF] });
            }
        }

        [Fact]
        public void WriteStoresTheFirmwareAndStartsIt()
        {
            using (var device = Device())
            using (var updater = new PfUpdate(""))
            {
                Unlock(updater);
                double progress = 0;
                bool run = false;
                // Keeps the highest position seen, so the check after the write does not depend on
                // the order of progress events.
                updater.evProgress += (s, e) => progress = Math.Max(progress, e.pos);
                updater.evSendRun += (s, e) => run = true;
                // nothing loaded yet: the erased flash and the empty image match, so nothing is written
                updater.WriteCompleteFlash();
                // Right after the call IsBusy is already false, so no background write was left
                // running for the empty image.
                Assert.False(updater.IsBusy);
                Assert.True(updater.OpenHexFile(Path.Combine(AppContext.BaseDirectory, "pf3.hex")));
                int[] fileVersion = { updater.SwMajorFile, updater.SwMinorFile, updater.SwBuildFile };
                // A copy of the loaded image, taken so the flash comparison does not depend on
                // MemFile after the write.
                var file = new Dictionary<int, byte>(updater.MemFile);

                updater.WriteCompleteFlash();

                // The run signal marks the end of the write; the test allows up to 10 s for it.
                Assert.True(SpinWait.SpinUntil(() => run, 10000));
                Assert.Equal(1, progress);
                foreach (KeyValuePair<int, byte> cell in file)
                    Assert.Equal(cell.Value, device.Flash[cell.Key]);
                // the file's reset vector (GOTO 0x200) stands just below the bootloader start
                Assert.Equal(new byte[] { 0x00, 0xEF, 0x01, 0xF0 }, device.Flash.Skip(SimulatedPhotometer.BootloaderStart - 4).Take(4));
                // The device is found again after starting, and it now reports the file's version,
                // which must differ from 1.2.3 so the check cannot pass by chance.
                Assert.True(updater.FindPF());
                Assert.Equal(fileVersion, Version(updater));
                Assert.NotEqual(new[] { 1, 2, 3 }, fileVersion);
            }
        }

        [Fact]
        public void RunLeavesTheBootloader()
        {
            using (Device())
            using (var updater = new PfUpdate(""))
            {
                Unlock(updater);
                updater.RunApp();
                // After RunApp the bootloader version is empty, yet the device is still found as
                // an application.
                Assert.True(string.IsNullOrEmpty(updater.BlVersion));
                Assert.True(updater.FindPF());
            }
        }

        [Fact]
        public void ReadBackFillsFlashEepromAndConfig()
        {
            using (var device = Device())
            using (var updater = new PfUpdate(""))
            {
                Unlock(updater);
                // A fresh counter, because Unlock's counter already holds the device id read;
                // three reads here give exactly three parts.
                Func<int, bool> parts = CountParts(updater);
                updater.ReadFlashAddress(0x100, 16, true);
                updater.ReadDeviceEEprom();
                updater.ReadConfig();
                Assert.True(parts(3));

                for (int i = 0x100; i < 0x110; i++)
                    Assert.Equal(device.Flash[i], updater.MemFlash[i]);
                for (int i = 0; i < device.Eeprom.Length; i++)
                    Assert.Equal(device.Eeprom[i], updater.MemEEprom[i]);
                // Config bytes are checked at 0x300001 to 0x30000D, matching simulator indexes 1
                // to 13; index 0 is not compared.
                for (int i = 1; i <= 13; i++)
                    Assert.Equal(device.Config[i], updater.MemConfig[0x300000 + i]);

                // reads queued one at a time while the replies to the earlier ones come in, with a
                // progress handler as slow as a window's: each reply is stored at its own address
                for (int i = 0; i < 0x200; i++)
                    device.Flash[i] = (byte)(i / 8);
                // The pattern i / 8 gives each 8-byte block its own value (block 5 is all 5s), so
                // a reply stored at the wrong address shows up.
                parts = CountParts(updater);
                // The 5 ms progress handler slows the storing of each reply while later reads are
                // still being queued.
                updater.evProgress += (s, e) => Thread.Sleep(5);
                for (int a = 0; a < 0x200; a += 8)
                {
                    updater.ReadFlashAddress(a, 8, true);
                    // The pause lets replies to earlier reads arrive while later reads are queued.
                    Thread.Sleep(5);
                }
                // 0x200 / 8 = 64 reads, one part each.
                Assert.True(parts(64));
                for (int i = 0; i < 0x200; i++)
                    Assert.Equal(device.Flash[i], updater.MemFlash[i]);
            }
        }

        [Fact]
        public void SettingsAreSentAsLines()
        {
            using (var device = Device())
            using (var updater = new PfUpdate(""))
            {
                // No FindPF here: the port is set directly before the settings are sent.
                updater.SetPortName(Link);
                updater.initSetting(1234);
                // Compared right after initSetting returns with no wait, so all nine lines must
                // have arrived by then; the list is read under its own lock.
                lock (device.ReceivedLines)
                    Assert.Equal(new[] { "bsn 1234", "bapp 1", "brev 0", "pwm 255", "srt 30", "skt 10", "sri 2", "srl 3", "cprt" }, device.ReceivedLines);
            }
        }
    }
}
