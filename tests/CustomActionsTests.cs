/*
 * Exercises the static installer actions of CustomActions against files under Dir and keys under
 * HKEY_LOCAL_MACHINE. Each action gets a session built by Data from a semicolon-separated
 * key=value string. Each test checks the returned ActionResult and then the effects: files left on
 * disk, registry values, or the programs started. MakeFile and MakeProgram lay down inputs, and
 * the exit code given to MakeProgram drives the failure paths. Calls returns one pipe-separated
 * record per started program, led by its file name and arguments. Several tests chain actions and
 * rely on the registry state that earlier calls left behind.
 */
using CustomActionManaged;
using Microsoft.Deployment.WindowsInstaller;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The actions of src/CustomActions.cs.
    /// </summary>
    public class CustomActionsTests : ActionTest
    {
        /// <summary>
        /// Key that CreateRegistryKeys fills: each component gets a subkey holding Path and
        /// Version, and MSIProductCode is written on this key itself.
        /// </summary>
        private const string Base = @"HKEY_LOCAL_MACHINE\SOFTWARE\JalreBex\EOS";
        /// <summary>
        /// Product IDs are stored here as value names whose data is 1.
        /// </summary>
        private const string Products = Base + @"\RegisteredProducts";

        [Fact]
        public void CopyServiceWrapper_CopiesTheNet4WrapperAndDeletesEveryVariant()
        {
            // Two variants exist, and the expected target content "net4" shows which one is
            // copied.
            MakeFile("WrapperNET2.exe", "net2");
            MakeFile("WrapperNET4.exe", "net4");

            // The doubled braces reach the action as a literal {0}, which the action fills with
            // the variant name, as in WrapperNET4.exe.
            var result = CustomActions.CopyServiceWrapper(Data($"BaseDir={Dir};SourcePattern=Wrapper{{0}}.exe;Target=Service.exe"));

            Assert.Equal(ActionResult.Success, result);
            Assert.Equal("net4", File.ReadAllText(Path.Combine(Dir, "Service.exe")));
            // No Wrapper*.exe match remains, so the variant that was not chosen is deleted as well
            // as the one that was copied.
            Assert.Empty(Directory.GetFiles(Dir, "Wrapper*.exe"));
        }

        [Fact]
        public void CopyServiceWrapper_WithoutItsSource_FailsAndDeletesNothing()
        {
            // Only the NET2 variant exists, so the NET4 source is missing.
            MakeFile("WrapperNET2.exe");

            var result = CustomActions.CopyServiceWrapper(Data($"BaseDir={Dir};SourcePattern=Wrapper{{0}}.exe;Target=Service.exe"));

            Assert.Equal(ActionResult.Failure, result);
            // A failed copy must leave the existing variants on disk.
            Assert.True(File.Exists(Path.Combine(Dir, "WrapperNET2.exe")));
        }

        [Fact]
        public void CreateRegistryKeys_WritesFoundPathsVersionsAndTheProductCode()
        {
            // Foo and MainService are located by searching InstallDir, here bin/IxreRaFoo.exe and
            // service/IxreRaHost.exe, while Bar is given an explicit Bar_Path.
            string foo = MakeFile(@"bin/IxreRaFoo.exe");
            string host = MakeFile(@"service/IxreRaHost.exe");
            string tool = MakeFile(@"tools/bar.exe");

            // Components is pipe-separated, <Name>_Version and <Name>_Path override per component,
            // and {{P}} is passed as the literal {P}.
            var result = CustomActions.CreateRegistryKeys(Data($@"InstallDir={Dir};Components=Foo|MainService|Bar;Foo_Version=2.1;Bar_Path=.\tools\bar.exe;MSIProductCode={{P}}"));

            Assert.Equal(ActionResult.Success, result);
            Assert.Equal("{P}", RegistryValue(Base, "MSIProductCode"));
            Assert.Equal(foo, Path.GetFullPath((string)RegistryValue(Base + @"\Foo", "Path")));
            Assert.Equal("2.1", RegistryValue(Base + @"\Foo", "Version"));
            Assert.Equal(host, Path.GetFullPath((string)RegistryValue(Base + @"\MainService", "Path")));
            // MainService has no _Version entry, so it gets the default 1.0.0.
            Assert.Equal("1.0.0", RegistryValue(Base + @"\MainService", "Version"));
            // The stored path keeps the relative .\tools\bar.exe form; swapping backslashes for
            // '/' lets GetFullPath collapse the ".\" and match the file MakeFile returned.
            Assert.Equal(tool, Path.GetFullPath(((string)RegistryValue(Base + @"\Bar", "Path")).Replace('\\', '/')));
        }

        [Fact]
        public void CreateRegistryKeys_SkipsWhatIsNotOnDiskAndListsNoComponentForAnEmptyValue()
        {
            // No IxreRaFoo.exe exists, so Path is omitted while Version still defaults to 1.0.0.
            CustomActions.CreateRegistryKeys(Data($"InstallDir={Dir};Components=Foo"));
            Assert.Null(RegistryValue(Base + @"\Foo", "Path"));
            Assert.Equal("1.0.0", RegistryValue(Base + @"\Foo", "Version"));

            // The whole tree is cleared so that the next check sees only what an empty Components
            // value creates, which is not even the base key.
            Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\JalreBex");
            CustomActions.CreateRegistryKeys(Data($"InstallDir={Dir};Components="));
            Assert.Null(Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\JalreBex\EOS"));
        }

        [Fact]
        public void SkipInstall_SkipsTheRemainingActions()
        {
            // A bare Session is enough, so SkipInstall reads no data.
            Assert.Equal(ActionResult.SkipRemainingActions, CustomActions.SkipInstall(new Session()));
        }

        [Fact]
        public void RegisterProductID_RegistersAValidIdRefusesAnInvalidOneAndMarksAManualInstall()
        {
            // A registered ID becomes a value named after it with data 1.
            Assert.Equal(ActionResult.Success, CustomActions.RegisterProductID(Data("ProductIDKey=Game01")));
            Assert.Equal(1, RegistryValue(Products, "Game01"));

            // The hyphen makes Game-02 invalid, so nothing is written and the action fails.
            Assert.Equal(ActionResult.Failure, CustomActions.RegisterProductID(Data("ProductIDKey=Game-02")));
            Assert.Null(RegistryValue(Products, "Game-02"));

            // An empty ProductIDKey still succeeds and records the value Manual instead.
            Assert.Equal(ActionResult.Success, CustomActions.RegisterProductID(Data("ProductIDKey=")));
            Assert.Equal(1, RegistryValue(Products, "Manual"));
        }

        [Fact]
        public void ClearProductID_SkipsWhileOtherProductsStayAndRemovesTheKeyWithTheLast()
        {
            CustomActions.RegisterProductID(Data("ProductIDKey=A"));
            CustomActions.RegisterProductID(Data("ProductIDKey=B"));

            // Clearing A while B remains deletes A but returns SkipRemainingActions.
            Assert.Equal(ActionResult.SkipRemainingActions, CustomActions.ClearProductID(Data("ProductIDKey=A")));
            Assert.Null(RegistryValue(Products, "A"));
            Assert.Equal(1, RegistryValue(Products, "B"));

            // An ID that was never registered also skips and leaves B untouched.
            Assert.Equal(ActionResult.SkipRemainingActions, CustomActions.ClearProductID(Data("ProductIDKey=C")));
            Assert.Equal(1, RegistryValue(Products, "B"));

            // Clearing the last ID returns Success and removes the RegisteredProducts key itself.
            Assert.Equal(ActionResult.Success, CustomActions.ClearProductID(Data("ProductIDKey=B")));
            Assert.Null(Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\JalreBex\EOS\RegisteredProducts"));
        }

        [Fact]
        public void ClearProductID_WithoutIdOrManualMarker_AsksTheProgramAndStopsWhenItCancels()
        {
            // confirm.exe exits with 1, which ClearProductID treats as the user cancelling.
            MakeProgram("confirm.exe", 1);
            CustomActions.RegisterProductID(Data("ProductIDKey=A"));

            // With no ProductIDKey and no Manual marker, the action runs Executable, found under
            // InstallDir, with Params after replacing {INSTALLDIR}.
            var result = CustomActions.ClearProductID(Data($"InstallDir={Dir};Executable=confirm.exe;Params=--dir={{INSTALLDIR}}"));

            Assert.Equal(ActionResult.SkipRemainingActions, result);
            // The expansion of {INSTALLDIR} ends in a trailing '/', giving --dir=<Dir>/.
            Assert.Equal($"confirm.exe|--dir={Dir}/", Calls().Single().Split('|').Take(2).Aggregate((a, b) => a + "|" + b));
            // Cancelling leaves the registered ID in place.
            Assert.Equal(1, RegistryValue(Products, "A"));
        }

        [Fact]
        public void ClearProductID_WhenTheProgramAgreesOrTheInstallWasManual_RemovesEverything()
        {
            // Exit code 0 counts as agreement, so the ID is removed even though it is still
            // registered.
            MakeProgram("confirm.exe", 0);
            CustomActions.RegisterProductID(Data("ProductIDKey=A"));
            Assert.Equal(ActionResult.Success, CustomActions.ClearProductID(Data($"InstallDir={Dir};Executable=confirm.exe;Params=x")));
            Assert.Null(Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\JalreBex\EOS\RegisteredProducts"));

            CustomActions.RegisterProductID(Data("ProductIDKey=A"));
            // Empty data registers the Manual marker alongside A.
            CustomActions.RegisterProductID(Data(""));
            Assert.Equal(ActionResult.Success, CustomActions.ClearProductID(Data("")));
            // The Manual marker lets the clear proceed without starting confirm.exe, so the only
            // recorded call is the earlier one.
            Assert.Single(Calls());
            Assert.Null(Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\JalreBex\EOS\RegisteredProducts"));
        }

        [Fact]
        public void TeardownInstallHelper_AbandonsEachEgstoreItemAndDeletesItsMetadataWhenTheHelperFails()
        {
            // Helper.exe sits in a subfolder and is found by name, and exit code 3 makes every
            // helper run fail.
            MakeProgram("helper/Helper.exe", 3);
            MakeFile("GameA/.egstore/AAA.egi");
            MakeFile("GameB/.egstore/BBB.egi");
            // CCC.egi is not inside a .egstore folder, so it is not treated as an item.
            MakeFile("GameC/CCC.egi");
            string installedItems = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Epic", "EpicOnlineServices", "InstallHelper", "InstalledItems");
            // Records whether the test is creating the top folder, so the finally block removes
            // only what this test made.
            bool madeEpic = !Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Epic"));
            Directory.CreateDirectory(installedItems);
            string metadata = Path.Combine(installedItems, "AAA.egi");
            File.WriteAllText(metadata, "");
            try
            {
                var result = CustomActions.TeardownInstallHelper(Data($"InstallDir={Dir};Executable=Helper.exe"));

                Assert.Equal(ActionResult.Success, result);
                // The item IDs are the .egi file names without extension, read from after the last
                // ':' of each call's argument.
                Assert.Equal(new[] { "AAA", "BBB" }, Calls().Select(call => call.Split('|')[1].Split(':').Last()).OrderBy(id => id));
                Assert.StartsWith("Helper.exe|-command=msgType:AbandonArtifact,installationId:", Calls()[0]);
                // After the helper fails for AAA, its metadata file in InstalledItems is deleted,
                // and the action still returns Success.
                Assert.False(File.Exists(metadata));
            }
            finally
            {
                File.Delete(metadata);
                if (madeEpic)
                {
                    Directory.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Epic"), true);
                }
            }
        }

        [Fact]
        public void TeardownInstallHelper_ThrowsWithoutTheHelperAndTriesEveryItemAfterAFailure()
        {
            MakeFile("GameA/.egstore/AAA.egi");
            MakeFile("GameB/.egstore/BBB.egi");

            // With no Helper.exe anywhere under InstallDir, the action throws instead of returning
            // a result.
            Assert.Throws<Exception>(() => CustomActions.TeardownInstallHelper(Data($"InstallDir={Dir};Executable=Helper.exe")));

            // This Helper.exe is a plain file rather than a MakeProgram program, so each attempt
            // to run it fails.
            MakeFile("helper/Helper.exe");
            string log = Log(() => CustomActions.TeardownInstallHelper(Data($"InstallDir={Dir};Executable=Helper.exe")), out ActionResult result);
            Assert.Equal(ActionResult.Failure, result);
            // One error line per item shows that a failure on one item does not stop the attempt
            // on the next, and the overall result is Failure.
            Assert.Equal(2, log.Split('\n').Count(line => line.StartsWith("InstallHelperRunner: An unexpected error occurred")));
        }

        [Fact]
        public void DeleteFilesIfExists_DeletesTheListedFilesThatExist()
        {
            MakeFile("a.log");
            MakeFile("keep.log");

            // b.log is absent and skipped, and keep.log is not listed, so it survives.
            Assert.Equal(ActionResult.Success, CustomActions.DeleteFilesIfExists(Data($"InstallDir={Dir};Files=a.log|b.log")));
            Assert.Equal(new[] { "keep.log" }, Directory.GetFiles(Dir).Select(Path.GetFileName));

            // A missing Files key throws.
            Assert.Throws<Exception>(() => CustomActions.DeleteFilesIfExists(Data($"InstallDir={Dir}")));
        }

        [Fact]
        public void RemoveRegistryKeys_RemovesTheComponentsAndTheEmptyBaseAndParent()
        {
            CustomActions.CreateRegistryKeys(Data($"InstallDir={Dir};Components=Foo|Bar;MSIProductCode=P"));

            // Once both component subkeys and the MSIProductCode value are gone, the emptied base
            // key and its parent are deleted too.
            Assert.Equal(ActionResult.Success, CustomActions.RemoveRegistryKeys(Data("Components=Foo|Bar")));
            Assert.Null(Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\JalreBex"));
        }

        [Fact]
        public void RemoveRegistryKeys_KeepsABaseOrParentThatStillHoldsSomething()
        {
            CustomActions.CreateRegistryKeys(Data($"InstallDir={Dir};Components=Foo"));
            // RegisteredProducts under the base key and a value on the parent keep both keys
            // non-empty.
            CustomActions.RegisterProductID(Data("ProductIDKey=Game01"));
            Microsoft.Win32.Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\JalreBex", "UserConfig", "1");

            CustomActions.RemoveRegistryKeys(Data("Components=Foo"));

            Assert.Null(Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\JalreBex\EOS\Foo"));
            // The base key survives because RegisteredProducts still holds Game01.
            Assert.Equal(1, RegistryValue(Products, "Game01"));
            Assert.Equal("1", RegistryValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\JalreBex", "UserConfig"));

            Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\JalreBex\EOS");
            // With the base key already gone, the call still completes and leaves the parent's
            // value alone.
            CustomActions.RemoveRegistryKeys(Data("Components=Foo"));
            Assert.Equal("1", RegistryValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\JalreBex", "UserConfig"));
        }

        [Fact]
        public void ExecuteComponents_RunsEachFoundExecutableWithTheParams()
        {
            // Executables are found in any subfolder of InstallDir.
            MakeProgram("bin/one.exe");
            MakeProgram("tools/two.exe");

            // absent.exe has no file, so it is skipped without failing the action.
            var result = CustomActions.ExecuteComponents(Data($"Params=--mode=quiet;InstallDir={Dir};Executables=one.exe|absent.exe|two.exe"));

            Assert.Equal(ActionResult.Success, result);
            // Only the first two fields of each call are compared: name and the Params string
            // passed unchanged.
            Assert.Equal(new[] { "one.exe|--mode=quiet", "two.exe|--mode=quiet" }, Calls().Select(call => string.Join("|", call.Split('|').Take(2))));
        }

        [Fact]
        public void ExecuteComponents_FailsOnANonzeroExitAfterRunningTheRestAndThrowsWithoutParams()
        {
            // one.exe exits with 2, a nonzero code.
            MakeProgram("bin/one.exe", 2);
            MakeProgram("bin/two.exe");

            Assert.Equal(ActionResult.Failure, CustomActions.ExecuteComponents(Data($"Params=-x;InstallDir={Dir};Executables=one.exe|two.exe")));
            // two.exe still runs after one.exe fails, giving two calls.
            Assert.Equal(2, Calls().Length);

            // An empty Params throws before any program starts, so the call count stays at 2.
            Assert.Throws<Exception>(() => CustomActions.ExecuteComponents(Data($"Params=;InstallDir={Dir};Executables=one.exe")));
            Assert.Equal(2, Calls().Length);
        }

        [Fact]
        public void SetLauncherJalreBexDirLoc_AndSetLauncherInstallDirLoc_FollowTheFoldersThatExist()
        {
            var session = Props("ProgramFilesFolder=" + Dir);
            CustomActions.SetLauncherJalreBexDirLoc(session);
            CustomActions.SetLauncherInstallDirLoc(session);
            // While the folders do not exist, both properties are set to empty strings.
            Assert.Equal("", session["LAUNCHER_JALREBEX_DIR_LOC"]);
            Assert.Equal("", session["LAUNCHER_INSTALL_DIR_LOC"]);

            Directory.CreateDirectory(Path.Combine(Dir, "JalreBex", "Launcher"));
            Assert.Equal(ActionResult.Success, CustomActions.SetLauncherJalreBexDirLoc(session));
            Assert.Equal(ActionResult.Success, CustomActions.SetLauncherInstallDirLoc(session));
            // Once JalreBex\Launcher exists, each property gets its folder path with a trailing
            // separator.
            Assert.Equal(Path.Combine(Dir, "JalreBex") + "/", session["LAUNCHER_JALREBEX_DIR_LOC"].Replace('\\', '/'));
            Assert.Equal(Path.Combine(Dir, "JalreBex", "Launcher") + "/", session["LAUNCHER_INSTALL_DIR_LOC"].Replace('\\', '/'));
        }

        [Fact]
        public void SetServiceWrapperDirLoc_SetsTheServiceFolder()
        {
            var session = Props("ProgramFilesFolder=" + Dir);

            Assert.Equal(ActionResult.Success, CustomActions.SetServiceWrapperDirLoc(session));
            // The folder was never created, so this path is set without checking that it exists.
            Assert.Equal(Dir + "/JalreBex/IxreRa/service", session["SERVICE_WRAPPER_DIR_LOC"].Replace('\\', '/'));
        }

        [Fact]
        public void RemoveEOSFolder_DeletesTheFolderAndThrowsWithoutOne()
        {
            string eos = Path.GetDirectoryName(MakeFile("EOS/sub/file.txt"));

            // InstallDir names the EOS folder itself, and its whole subtree is deleted.
            Assert.Equal(ActionResult.Success, CustomActions.RemoveEOSFolder(Data($"InstallDir={Dir}/EOS")));
            Assert.False(Directory.Exists(Path.Combine(Dir, "EOS")));

            // An empty InstallDir throws.
            Assert.Throws<Exception>(() => CustomActions.RemoveEOSFolder(Data("InstallDir=")));
        }

        [Fact]
        public void CustomActionData_ARepeatedKeyThrowsBeforeTheActionDoesAnything()
        {
            MakeFile("EOS/file.txt");

            // The duplicated InstallDir key makes reading the action data throw, so the folder is
            // never touched.
            Assert.Throws<Exception>(() => CustomActions.RemoveEOSFolder(Data($"InstallDir={Dir}/EOS;InstallDir={Dir}/EOS")));
            Assert.True(Directory.Exists(Path.Combine(Dir, "EOS")));
        }

        [Fact]
        public void DeliberateFail_Fails()
        {
            Assert.Equal(ActionResult.Failure, CustomActions.DeliberateFail(new Session()));
        }

        [Fact]
        public void DeliberatelyFailComponent_StartsTheComponentWithForceCrash()
        {
            MakeProgram("bin/IxreRaFoo.exe");

            // ComponentToForceCrash=Foo resolves to bin/IxreRaFoo.exe, which is started with
            // -forcecrash as its first argument.
            Assert.Equal(ActionResult.Success, CustomActions.DeliberatelyFailComponent(Data($"ComponentToForceCrash=Foo;InstallDir={Dir}")));
            Assert.StartsWith("IxreRaFoo.exe|-forcecrash|", Calls(1).Single());
        }

        [Fact]
        public void SafeGetFiles_LeavesOutEgstoreAndManagedArtifactsOnlyWhenAsked()
        {
            MakeFile("a.txt");
            MakeFile("sub/b.txt");
            MakeFile("Game/.egstore/c.txt");
            MakeFile("Game/managedArtifacts/d.txt");

            var all = CustomActions.SafeGetFiles(Dir, "*", SearchOption.AllDirectories).Select(Path.GetFileName);
            // The fourth argument, true, leaves out everything under the .egstore and
            // managedArtifacts folders.
            var kept = CustomActions.SafeGetFiles(Dir, "*", SearchOption.AllDirectories, true).Select(Path.GetFileName);
            var top = CustomActions.SafeGetFiles(Dir, "*", SearchOption.TopDirectoryOnly).Select(Path.GetFileName);

            Assert.Equal(new[] { "a.txt", "b.txt", "c.txt", "d.txt" }, all.OrderBy(name => name));
            Assert.Equal(new[] { "a.txt", "b.txt" }, kept.OrderBy(name => name));
            // TopDirectoryOnly returns only a.txt.
            Assert.Equal(new[] { "a.txt" }, top);
        }
    }
}
