// Stand-in for the installation toolkit's QAITBase assembly, which is installed on a user's machine
// and served by no registry. It holds only the members that TQAITProductDetailsHelper calls, and
// reads the description from the XML file named by the environment variable QAIT_DESCRIBE_FILE:
// <Describe><Platform><Program ProgramName="" InstallerComponentName="" VersionNumber=""
// InstallationLocation=""/>...</Platform>...</Describe>, each attribute optional.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace QAITBase
{
    /// <summary>
    /// Parses the Describe XML into platforms, each holding its programs in document order. An
    /// absent attribute stays null, a VersionNumber is parsed with Version, and Contains matches a
    /// program only when both the name and the version are equal, with two null versions counting
    /// as equal.
    /// </summary>
    public class QAITxml
    {
        #region Constants
        private const string cDescribeFileVariable = "QAIT_DESCRIBE_FILE";
        #endregion

        #region Properties
        public List<Platform> Platforms { get; } = new List<Platform>();
        #endregion

        #region Public methods
        public static QAITxml ReadDescribeFromFile()
        {
            XDocument document = XDocument.Load(Environment.GetEnvironmentVariable(cDescribeFileVariable));
            QAITxml result = new QAITxml();
            foreach (XElement elementPlatform in document.Root.Elements("Platform"))
            {
                Platform platform = new Platform();
                foreach (XElement elementProgram in elementPlatform.Elements("Program"))
                {
                    string strVersion = (string)elementProgram.Attribute("VersionNumber");
                    platform.Programs.Add(new Program
                    {
                        ProgramName = (string)elementProgram.Attribute("ProgramName"),
                        InstallerComponentName = (string)elementProgram.Attribute("InstallerComponentName"),
                        VersionNumber = strVersion == null ? null : new Version(strVersion),
                        InstallationLocation = (string)elementProgram.Attribute("InstallationLocation")
                    });
                }
                result.Platforms.Add(platform);
            }
            return result;
        }
        #endregion
    }

    public class Platform
    {
        #region Properties
        public ProgramCollection Programs { get; } = new ProgramCollection();
        #endregion
    }

    public class ProgramCollection : List<Program>
    {
        #region Public methods
        public bool Contains(string AProgramName, Version AVersionNumber)
        {
            return this.Any(program => program.ProgramName == AProgramName && program.VersionNumber == AVersionNumber);
        }
        #endregion
    }

    public class Program
    {
        #region Properties
        public string ProgramName { get; set; }
        public string InstallerComponentName { get; set; }
        public Version VersionNumber { get; set; }
        public string InstallationLocation { get; set; }
        #endregion
    }
}
