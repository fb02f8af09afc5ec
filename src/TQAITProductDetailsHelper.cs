/*
 * Exposes to COM a cursor over installed program entries, which are loaded at run time from the
 * QAITBase assembly through reflection. On its first use, Next reads the description through
 * QAITxml.ReadDescribeFromFile and walks the Programs list of every platform. It copies each
 * program into one ProgramCollection unless Contains already reports that name and version. Each
 * later call reads the item at index 0, returns its installer component name, padded version and
 * install location, and then removes it. While loading, an assembly resolve handler retries
 * version-bound loads by partial name or from a shared QAIT folder.
 */
using System;
using System.Runtime.InteropServices;
using System.Reflection;

namespace QAITProductDetailsHelper
{
    [ComVisible(true)]
    [Guid("E9B659AD-ED42-42b5-BCE1-96FE090232B4")]
    public interface IQAITProductDetailsHelper
    {
        /// <summary>
        /// Fills the three strings with the next product and returns true, or returns false when
        /// there are no products left or a step throws.
        /// </summary>
        bool Next(ref string AName, ref string AVersion, ref string ALocation);
    }

    [ComVisible(true)]
    [Guid("5E24B4D5-B3C9-401d-A79D-76ABD2CB1F49")]
    [ClassInterface(ClassInterfaceType.None)]
    public class TQAITProductDetailsHelper : IQAITProductDetailsHelper
    {
        #region Constants
        private const string cQuestShared = "Quest Shared";
        private const string cQAIT = "QAIT";
        private const string cProgramName = "ProgramName";
        private const string cInstallerComponentName = "InstallerComponentName";
        private const string cVersionNumber = "VersionNumber";
        private const string cInstallationLocation = "InstallationLocation";
        private const string cRemoveAt = "RemoveAt";
        private const string cCount = "Count";
        private const string cItem = "Item";
        #endregion
        #region Fields
        /// <summary>
        /// The deduplicated program collection that Next consumes; it stays null until
        /// initializeProgramCollection has finished.
        /// </summary>
        private object FPrograms;
        /// <summary>
        /// Runtime type of the last platform Programs list that was walked; Next reuses it to read
        /// Count and Item and to call RemoveAt on FPrograms.
        /// </summary>
        private Type typePrograms;
        /// <summary>
        /// Runtime type of the last program that was read; Next uses it to get the properties of
        /// each item it returns.
        /// </summary>
        private Type typeProgram;
        /// <summary>
        /// Parameter signature that selects the Item indexer taking an int.
        /// </summary>
        private Type[] typeInt = { typeof(System.Int32) }; 
        #endregion

        #region Constructor
        public TQAITProductDetailsHelper()
        {
        }
        #endregion

        #region Private methods
        private void ValidateVersion(ref Version version, object program)
        {
            if (version != null)
            {
                if (version.Major == -1)
                    version = new Version("0.0.0.0");
                else
                    if (version.Minor == -1)
                    version = new Version(version.Major, 0, 0, 0);
                else
                        if (version.Build == -1)
                    version = new Version(version.Major, version.Minor, 0, 0);
                else
                    if (version.Revision == -1)
                    version = new Version(version.Major, version.Minor, version.Build, 0);
            }
        }

        static System.Reflection.Assembly AssemblyResolver(object sender, ResolveEventArgs args)
        {
            Assembly result = null;
            try
            {
                string strOldname = args.Name;
                string[] pieces = strOldname.Split(',');
                if (pieces.Length == 4)
                {
                    string strNewName = "";
                    for (int intIndex = 0; intIndex < pieces.Length; intIndex++)
                    {
                        // Keeps every part except the one containing version=, compared
                        // case-insensitively after trimming, and rejoins the kept parts with
                        // commas in their original order.
                        if (pieces[intIndex].Trim().ToLower().IndexOf("version=") < 0)
                            if (strNewName.Length == 0)
                                strNewName = pieces[intIndex];
                            else
                                strNewName = strNewName + "," + pieces[intIndex];
                    }
                    // Detached while loading so that the loads below cannot re-enter this handler
                    // recursively; the finally block reattaches it even when a load throws.
                    AppDomain.CurrentDomain.AssemblyResolve -= AssemblyResolver;
                    try
                    {
                        result = System.Reflection.Assembly.LoadWithPartialName(strNewName);
                        if (result == null)
                        {
                            string strPath = String.Format("{1}{0}{2}{0}{3}{0}{4}.dll", "\\",
                            System.Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles),
                            cQuestShared,
                            cQAIT,
                            pieces[0]);
                            result = Assembly.LoadFrom(strPath);
                        }
                    }
                    finally
                    {
                        AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(AssemblyResolver);
                    }
                }
            }
            catch
            {
                // Any failure returns null, so the runtime reports the load as unresolved instead
                // of seeing an exception from the handler.
                result = null;
            }

            return result;
        }

        private void initializeProgramCollection()
        {
            // Loaded by partial name, so whichever QAITBase is found is used; a null result throws
            // on the next line, and Next then returns false.
            Assembly tlb = System.Reflection.Assembly.LoadWithPartialName("QAITBase");
            object objPrograms = tlb.CreateInstance("QAITBase.ProgramCollection");
            Type typeDescribes = tlb.GetType("QAITBase.QAITxml");
            // Attached before ReadDescribeFromFile so assemblies that the description loading asks
            // for by another version can still be found; removed first so that it is attached once.
            AppDomain.CurrentDomain.AssemblyResolve -= AssemblyResolver;
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(AssemblyResolver);
            // A static call with no arguments that returns the description object whose Platforms
            // list is walked below.
            object Describes = typeDescribes.InvokeMember("ReadDescribeFromFile", BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod, null, typeDescribes, null);
            Type typeDescribe = Describes.GetType();
            object Platforms = typeDescribe.GetProperty("Platforms").GetValue(Describes, null);
            Type typePlatforms = Platforms.GetType();
            int intCount = (Int32)typePlatforms.GetProperty(cCount).GetValue(Platforms, null);
            for (int intPlatformIndex = 0; intPlatformIndex < intCount; intPlatformIndex++)
            {
                object[] args = new object[] { intPlatformIndex };
                // Item is looked up with an int parameter so that the indexer overload is chosen
                // rather than another Item property.
                object Platform = typePlatforms.GetProperty(cItem, typeInt).GetValue(Platforms, args);
                object Programs = Platform.GetType().GetProperty("Programs").GetValue(Platform, null);
                typePrograms = Programs.GetType();
                int intProgramCount = (Int32)typePrograms.GetProperty(cCount).GetValue(Programs, null);
                for (int intProgramIndex = 0; intProgramIndex < intProgramCount; intProgramIndex++)
                {
                    object[] argsProgram = new object[] { intProgramIndex };
                    object Program = typePrograms.GetProperty(cItem, typeInt).GetValue(Programs, argsProgram);
                    typeProgram = Program.GetType();
                    string strProgramName = (string)typeProgram.GetProperty(cProgramName).GetValue(Program, null);
                    Version versProgramVersion = (Version)typeProgram.GetProperty(cVersionNumber).GetValue(Program, null);
                    object[] searchArgsProgram = new object[] { strProgramName, versProgramVersion };
                    // Duplicates are judged by name and version together, so a program listed on
                    // two platforms is added once, while another version of the same program is
                    // kept as a separate entry.
                    bool blnFound = (bool)typePrograms.InvokeMember("Contains", BindingFlags.InvokeMethod, null, objPrograms, searchArgsProgram);
                    if (!blnFound)
                    {
                        Type[] types = new Type[] { typeProgram };
                        object[] Args = new object[] { Program };
                        objPrograms.GetType().GetMethod("Add", types).Invoke(objPrograms, Args);
                    }
                }
            }
            FPrograms = objPrograms;
        } 
        #endregion

        #region IQAITProductDetailsHelper Members

        /// <summary>
        /// Returns one product per call and removes it, so callers loop until false; the list is
        /// read on the first call that succeeds in reading it and is not rebuilt once it is empty.
        /// </summary>
        public bool Next(ref string AName, ref string AVersion, ref string ALocation)
        {
            // Cleared first so that the outputs never keep the values the caller passed in.
            AName = AVersion = ALocation = "";
            bool blnResult;
            try
            {
                // FPrograms is set only once initialisation has completed, so a call after a failure
                // reads the description again.
                if (FPrograms == null)
                    initializeProgramCollection();
                if (FPrograms != null && (Int32)typePrograms.GetProperty(cCount).GetValue(FPrograms, null) > 0)
                {
                    // Always reads index 0; removing that item after reading it moves the
                    // following program to the front for the next call.
                    object[] args = new object[] { 0 };
                    object Program = typePrograms.GetProperty(cItem, typeInt).GetValue(FPrograms, args);
                    if (Program != null)
                    {
                        AName = (string)typeProgram.GetProperty(cInstallerComponentName).GetValue(Program, null);
                        if (AName == null)
                            AName = "";
                        // The version is read again here instead of stored, and is padded to four
                        // parts before it is turned into a string.
                        Version vers = (Version)typeProgram.GetProperty(cVersionNumber).GetValue(Program, null);
                        ValidateVersion(ref vers, Program);
                        if (vers != null)
                            AVersion = vers.ToString();
                        ALocation = (string)typeProgram.GetProperty(cInstallationLocation).GetValue(Program, null);
                        if (ALocation == null)
                            ALocation = "";
                        // Removal comes after every read, so an exception while reading leaves the
                        // item in the list.
                        typePrograms.InvokeMember(cRemoveAt, BindingFlags.InvokeMethod, null, FPrograms, args);
                        blnResult = true;
                    }
                    else
                        blnResult = false;
                }
                else
                    blnResult = false;
            }
            catch
            {
                // Any reflection or load error makes this call return false, which ends a caller's
                // loop.
                blnResult = false;
            }
            return blnResult;
        } 

        #endregion
    }
}
