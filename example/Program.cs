/*
 * Lists each installed product from the helper as one tab-separated line of name, version and
 * location, until Next returns false.
 */
using System;
using QAITProductDetailsHelper;

namespace Example
{
    public static class Program
    {
        public static void Main()
        {
            IQAITProductDetailsHelper helper = new TQAITProductDetailsHelper();
            string strName = "", strVersion = "", strLocation = "";
            while (helper.Next(ref strName, ref strVersion, ref strLocation))
                Console.WriteLine("{0}\t{1}\t{2}", strName, strVersion, strLocation);
        }
    }
}
