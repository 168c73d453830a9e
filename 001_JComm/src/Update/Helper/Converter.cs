/*
 * Maps TRUE, 1 or YES, in any case, to true and everything else to false; a null value throws on
 * ToUpper.
 */
using System;

namespace Update.Helper
{
    public class Converter
    {
        public static bool StringToBoolean(string value)
        {
            bool retVal = false;

            string valUp = value.ToUpper();
            if (valUp == "TRUE" || valUp == "1" || valUp == "YES")
                retVal = true;

            return retVal;
        }
    }
}
