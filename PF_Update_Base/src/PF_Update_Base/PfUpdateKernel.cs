/*
 * Declares an empty class with no members.
 */
using PF3_Update;

namespace PF_Update_Base
{
    public class PfUpdateKernel
    {

    }
    
}
