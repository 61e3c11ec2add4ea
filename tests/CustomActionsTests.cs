using CustomActionManaged;
using Microsoft.Deployment.WindowsInstaller;
using Xunit;

namespace Tests
{
    public class CustomActionsTests
    {
        [Fact]
        public void ValidatePathLength_FlagsAPathPast29Characters()
        {
            var session = new Session();
            session["WIXUI_INSTALLDIR"] = "INSTALLDIR";
            session["INSTALLDIR"] = "/opt/a-rather-long-install-folder";

            Assert.Equal(ActionResult.Success, CustomActions.ValidatePathLength(session));
            Assert.Equal("1", session["PATHTOOLONG"]);
        }
    }
}
