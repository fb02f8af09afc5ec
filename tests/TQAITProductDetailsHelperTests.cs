/*
 * Each test writes a Describe XML to a temporary file, points QAIT_DESCRIBE_FILE at it, and drains
 * a new helper through Next. The cases cover repeated and incomplete products, a missing file, and
 * loading an assembly by a version that is not present.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Xunit;

namespace QAITProductDetailsHelper.Tests
{
    public class TQAITProductDetailsHelperTests
    {
        #region Private methods
        private static void UseDescribe(string AXml)
        {
            string strPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            if (AXml != null)
                File.WriteAllText(strPath, AXml);
            Environment.SetEnvironmentVariable("QAIT_DESCRIBE_FILE", strPath);
        }

        private static List<string> ReadAll(IQAITProductDetailsHelper AHelper)
        {
            List<string> result = new List<string>();
            // Starting at "x" lets the check below prove that the final false call of Next resets
            // all three strings to empty, rather than leaving them as they were.
            string strName = "x", strVersion = "x", strLocation = "x";
            while (AHelper.Next(ref strName, ref strVersion, ref strLocation))
                result.Add(strName + "|" + strVersion + "|" + strLocation);
            Assert.Equal(new[] { "", "", "" }, new[] { strName, strVersion, strLocation });
            return result;
        }
        #endregion

        #region Tests
        [Fact]
        public void NextReturnsEachProductOnceThenFalse()
        {
            UseDescribe(
                "<Describe><Platform>" +
                "<Program ProgramName='Alpha' InstallerComponentName='AlphaSetup' VersionNumber='12.1' InstallationLocation='/opt/alpha'/>" +
                "<Program ProgramName='Beta' InstallerComponentName='BetaSetup'/>" +
                "</Platform><Platform>" +
                "<Program ProgramName='Alpha' InstallerComponentName='AlphaSetup' VersionNumber='12.1' InstallationLocation='/opt/alpha'/>" +
                "<Program ProgramName='Alpha' InstallerComponentName='AlphaSetup' VersionNumber='13.0.2.1' InstallationLocation='/opt/alpha13'/>" +
                "</Platform></Describe>");

            // The repeated Alpha 12.1 in the second platform is reported once, and Beta's absent
            // version and location come out empty. The version 12.1 is padded to four parts, and
            // the first field is the installer component name, not the program name.
            Assert.Equal(new[] { "AlphaSetup|12.1.0.0|/opt/alpha", "BetaSetup||", "AlphaSetup|13.0.2.1|/opt/alpha13" },
                ReadAll(new TQAITProductDetailsHelper()));
        }

        [Fact]
        public void NextReturnsFalseWhenTheDescribeFileIsMissing()
        {
            // With null, no file is written, so the variable names a path that does not exist.
            UseDescribe(null);

            Assert.Empty(ReadAll(new TQAITProductDetailsHelper()));
        }

        [Fact]
        public void AssemblyResolverLoadsAnAssemblyAskedForByAnotherVersion()
        {
            // The helper runs once first, so anything it sets up for loading assemblies is in
            // place before the loads below; the empty Describe makes it yield nothing.
            UseDescribe("<Describe/>");
            ReadAll(new TQAITProductDetailsHelper());

            // A framework assembly, which the test runner's own resolver does not answer.
            Assembly loaded = Assembly.Load("System.Xml.Linq, Version=99.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
            Assert.Equal("System.Xml.Linq", loaded.GetName().Name);
            // A name that matches no assembly still fails, so the resolver does not answer every
            // request whatever its version.
            Assert.Throws<FileNotFoundException>(() =>
                Assembly.Load("NoSuchAssembly, Version=99.0.0.0, Culture=neutral, PublicKeyToken=null"));
        }
        #endregion
    }
}
