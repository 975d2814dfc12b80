/*
 * Checks two Utils helpers. GetPackageDetails fills six ref strings from a package's .json
 * metadata and returns null when a required field is absent; ParseSvserviceResponse splits a
 * version;status;payload reply.
 */
using System.IO;
using AppVolumes.Direct.PowerShell;
using Xunit;

namespace AppVolumes.Tests
{
    public class PackageDetailsTests
    {
        [Fact]
        public void GetPackageDetailsReadsTheMetadataAndFailsOnARequiredFieldMissing()
        {
            using (var agent = new Agent())
            {
                // The metadata sits beside the package under the same name with .json. The disk id
                // comes out as disk-vol-1, and type keeps appvol.
                string json = Path.ChangeExtension(agent.Package("Editor", "vol-1", "app-1", "{P}"), ".json");
                string volId = "", appId = "", productId = "", diskId = "", type = "appvol", name = "";
                Assert.NotNull(Utils.GetPackageDetails(json, ref volId, ref appId, ref productId, ref diskId, ref type, ref name));
                Assert.Equal(new[] { "vol-1", "app-1", "{P}", "disk-vol-1", "appvol", "Editor" }, new[] { volId, appId, productId, diskId, type, name });

                // Renaming the disk key leaves that field missing, so the same call returns null.
                File.WriteAllText(json, File.ReadAllText(json).Replace("\"disk\"", "\"disc\""));
                Assert.Null(Utils.GetPackageDetails(json, ref volId, ref appId, ref productId, ref diskId, ref type, ref name));
            }
        }

        [Fact]
        public void ParseSvserviceResponseChecksVersionAndStatusAndKeepsThePayloadWhole()
        {
            string payload;
            // Only the first two fields are split off, so a;b stays whole. Version 2, or text
            // without separators, gives false.
            Assert.True(Utils.ParseSvserviceResponse("1;Success;a;b", out payload));
            Assert.Equal("a;b", payload);
            Assert.False(Utils.ParseSvserviceResponse("1;Failure;reason", out payload));
            Assert.Equal("reason", payload);
            Assert.False(Utils.ParseSvserviceResponse("2;Success;x", out payload));
            Assert.False(Utils.ParseSvserviceResponse("garbage", out payload));
        }
    }
}
