/*
 * Names the device models as plain enum members numbered from zero.
 */
namespace PF_Update
{
    public enum PfType
    {
        nF,
        nD,
        PF3,
        PF12Plus,
        PF1,
        PF2
    }
}
