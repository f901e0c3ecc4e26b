/*
 * Orders port names such as COM3 and COM10 by the first run of digits in each, so COM10 sorts
 * after COM9 and not between COM1 and COM2. A name with no digits, a null name, or a number too
 * large for int makes the parse throw, and the comparison then returns -1.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace PF_Update
{
    public class PortCompare : IComparer<string>
    {
        public int Compare(string x, string y)
        {
            try
            {
                Regex r = new Regex(@"[\d]+");
                Match m1 = r.Match(x);
                Match m2 = r.Match(y);

                int xInt = int.Parse(m1.Value, CultureInfo.InvariantCulture);
                int yInt = int.Parse(m2.Value, CultureInfo.InvariantCulture);

                if (xInt > yInt) return 1;
                else if (xInt < yInt) return -1;
                else return 0;
            }
            catch
            {
                return (-1);
            }
        }
    }
}
