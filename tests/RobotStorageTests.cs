/*
 * Exercises the plug-in's robot storage, with a fresh TestHost.Load over the same temporary folder
 * standing in for a restart. The catalog and the profile service write the machine document as
 * soon as they are called. RobotConfigurationStore's active robots and GetActiveProfile only show
 * what the document held when that host loaded. Declared point names live in the machine document,
 * while taught joints go to a separate per-robot revisions file. A save that finds the document
 * changed by another writer fails with IOException and leaves the draft reloaded from the file.
 */
using Plugin.Device.VirtualIndustrialRobot.Services;
using SDM.Plugin.SDK.Robot;
using Xunit;

namespace Plugin.Device.VirtualIndustrialRobot.Tests;

public class RobotStorageTests
{
    /// <summary>
    /// A profile that passes validation: Virtual brand, WebotsXyzr model on port 15071. Callers
    /// vary the model and port, or change fields afterwards, to build the invalid and changed
    /// cases.
    /// </summary>
    private static RobotConnectionProfile Profile(string model = "WebotsXyzr", int port = 15071) => new()
    {
        RobotName = "R1",
        Host = "127.0.0.1",
        Port = port,
        Mode = RobotExecutionMode.Virtual,
        Brand = "Virtual",
        Model = model,
    };

    [Fact]
    public void CreatedRobotIsWrittenAtOnceAndActiveAfterRestart()
    {
        using var folder = new TempDataFolder();
        using (var host = TestHost.Load(folder.Path))
        {
            var catalog = host.Container.Resolve<IRobotPointCatalog>();
            catalog.CreateRobot("R1");
            Assert.Equal(["R1"], catalog.GetConfiguredRobotNames());
            // The catalog lists the new robot at once, but the active set stays empty until a host
            // loads again.
            Assert.Empty(host.Container.Resolve<RobotConfigurationStore>().ActiveNames);
            // A second create with the same name is refused, unlike the invalid names below, which
            // fail with ArgumentException.
            Assert.Throws<InvalidOperationException>(() => catalog.CreateRobot("R1"));
            // Blank names, "." and "..", and names containing a slash are all refused.
            foreach (var invalid in new[] { " ", ".", "..", "a/b" })
                Assert.Throws<ArgumentException>(() => catalog.CreateRobot(invalid));
        }

        using var restarted = TestHost.Load(folder.Path);
        var store = restarted.Container.Resolve<RobotConfigurationStore>();
        Assert.Equal(["R1"], store.ActiveNames);
        // A robot created without a saved profile defaults to 6 joints and a connection that has
        // its name but an empty host.
        Assert.Equal(6, store.Active("R1").JointCount);
        Assert.Equal("R1", store.Active("R1").Connection.RobotName);
        Assert.Equal("", store.Active("R1").Connection.Host);

        var restartedCatalog = restarted.Container.Resolve<IRobotPointCatalog>();
        // Deleting an unknown robot must not rewrite the machine file, so its timestamp stays the
        // same.
        var written = File.GetLastWriteTimeUtc(folder.MachineFile);
        restartedCatalog.DeleteRobot("Unknown");
        Assert.Equal(written, File.GetLastWriteTimeUtc(folder.MachineFile));
        restartedCatalog.DeleteRobot("R1");
        Assert.Empty(restartedCatalog.GetConfiguredRobotNames());
        // The delete is persisted: a later load has no active robots.
        using var again = TestHost.Load(folder.Path);
        Assert.Empty(again.Container.Resolve<RobotConfigurationStore>().ActiveNames);
    }

    [Fact]
    public void SaveProfileStoresAValidCopyAndActiveProfileWaitsForRestart()
    {
        using var folder = new TempDataFolder();
        using (var host = TestHost.Load(folder.Path))
        {
            host.Container.Resolve<IRobotPointCatalog>().CreateRobot("R1");
            var profiles = host.Container.Resolve<IRobotConnectionProfile>();
            var profile = Profile();
            profiles.SaveProfile(profile);
            // Changing the caller's object after SaveProfile does not reach the stored profile, so
            // SaveProfile keeps its own copy.
            profile.Host = "changed";
            Assert.Equal("127.0.0.1", profiles.GetProfile("R1").Host);
            // The expected joint count follows the saved model at once: WebotsXyzr gives 4.
            Assert.Equal(4, host.Container.Resolve<IRobotPointCatalog>().GetExpectedJointCount("R1"));

            // Six refused profiles, one fault each: blank host, port 0, port 65536, an undefined
            // mode value 42, empty brand, and blank model.
            var invalid = new List<RobotConnectionProfile> { Profile(), Profile(port: 0), Profile(port: 65536), Profile(), Profile(), Profile(model: " ") };
            invalid[0].Host = " ";
            invalid[3].Mode = (RobotExecutionMode)42;
            invalid[4].Brand = "";
            foreach (var refused in invalid)
                Assert.Throws<ArgumentException>(() => profiles.SaveProfile(refused));
            // After every refusal the stored profile still has the first save's port and model.
            Assert.Equal(15071, profiles.GetProfile("R1").Port);
            Assert.Equal("WebotsXyzr", profiles.GetProfile("R1").Model);
        }

        using var restarted = TestHost.Load(folder.Path);
        var service = restarted.Container.Resolve<RobotConnectionProfileService>();
        // After the restart the edit changes the joint count to 6 right away, but the active
        // profile keeps port 15071. The next load sees 15070.
        service.SaveProfile(Profile("Webots6Axis", 15070));
        Assert.Equal(6, restarted.Container.Resolve<IRobotPointCatalog>().GetExpectedJointCount("R1"));
        Assert.Equal(15071, service.GetActiveProfile("R1").Port);
        using var again = TestHost.Load(folder.Path);
        Assert.Equal(15070, again.Container.Resolve<RobotConnectionProfileService>().GetActiveProfile("R1").Port);
    }

    [Fact]
    public void PointDeclarationsAreTrimmedUniqueAndDeletedIgnoringCase()
    {
        using var folder = new TempDataFolder();
        using var host = TestHost.Load(folder.Path);
        var catalog = host.Container.Resolve<IRobotPointCatalog>();
        catalog.CreateRobot("R1");

        catalog.SaveDeclaredPointNames("R1", [" Home ", "Pick"]);
        // Names are stored trimmed.
        Assert.Equal(["Home", "Pick"], catalog.GetPointNames("R1"));
        Assert.Throws<ArgumentException>(() => catalog.SaveDeclaredPointNames("R1", ["Home", " "]));
        // " home" trims to a name that differs from "Home" only in case, so it counts as a
        // duplicate.
        Assert.Throws<ArgumentException>(() => catalog.SaveDeclaredPointNames("R1", ["Home", " home"]));
        // A refused save leaves the earlier declaration untouched.
        Assert.Equal(["Home", "Pick"], catalog.GetPointNames("R1"));

        // Deleting matches the point name ignoring case.
        catalog.DeletePoint("R1", "PICK");
        Assert.Equal(["Home"], catalog.GetPointNames("R1"));
    }

    [Fact]
    public void TaughtJointsGoToTheRobotFileAndReadBackForDeclaredPointsAfterRestart()
    {
        using var folder = new TempDataFolder();
        var revisions = Path.Combine(folder.Path, "Robots", "R1", "PointRevisions.json");
        using (var host = TestHost.Load(folder.Path))
        {
            var catalog = host.Container.Resolve<IRobotPointCatalog>();
            catalog.CreateRobot("R1");
            catalog.SaveDeclaredPointNames("R1", ["Home", "Pick"]);
            // Teaching an undeclared point fails with InvalidOperationException. A wrong joint
            // count (5 instead of the default 6), NaN or infinity fails with ArgumentException.
            Assert.Throws<InvalidOperationException>(() => catalog.SavePointJoints("R1", "Other", [1, 2, 3, 4, 5, 6]));
            Assert.Throws<ArgumentException>(() => catalog.SavePointJoints("R1", "Home", [1, 2, 3, 4, 5]));
            Assert.Throws<ArgumentException>(() => catalog.SavePointJoints("R1", "Home", [1, 2, 3, 4, 5, double.NaN]));
            Assert.Throws<ArgumentException>(() => catalog.SavePointJoints("R1", "Home", [1, 2, 3, 4, 5, double.PositiveInfinity]));

            // Teaching must not write the machine file; the joints go to the revisions file
            // instead.
            var written = File.GetLastWriteTimeUtc(folder.MachineFile);
            catalog.SavePointJoints("R1", "Home", [1, 2, 3, 4, 5, 6]);
            catalog.SavePointJoints("R1", "Pick", [6, 5, 4, 3, 2, 1]);
            // "HOME" replaces the joints taught for "Home" rather than adding a point.
            catalog.SavePointJoints("R1", "HOME", [0, 0, 0, 0, 0, 9]);
            Assert.True(File.Exists(revisions));
            Assert.Equal(written, File.GetLastWriteTimeUtc(folder.MachineFile));
            catalog.DeletePoint("R1", "Pick");
        }

        using (var restarted = TestHost.Load(folder.Path))
        {
            var catalog = restarted.Container.Resolve<IRobotPointCatalog>();
            // After the restart only the still-declared Home is read back, with its last values.
            // The deleted Pick no longer appears, and lookup ignores case.
            var point = Assert.Single(catalog.GetPoints("R1"));
            Assert.Equal([0, 0, 0, 0, 0, 9], point.Value);
            Assert.True(catalog.ContainsPoint("R1", "home"));
            Assert.False(catalog.ContainsPoint("R1", "Pick"));

            // GetPoints rereads the revisions file on each call, since the file is rewritten after
            // the earlier read. Both an unsupported schema version 2 and text that is not JSON
            // raise InvalidDataException.
            File.WriteAllText(revisions, """{ "SchemaVersion": 2, "Points": {} }""");
            Assert.Throws<InvalidDataException>(() => catalog.GetPoints("R1"));
            File.WriteAllText(revisions, "not json");
            Assert.Throws<InvalidDataException>(() => catalog.GetPoints("R1"));
        }
    }

    [Fact]
    public void FailedSaveReloadsTheDraftFromTheDocument()
    {
        using var folder = new TempDataFolder();
        using var first = TestHost.Load(folder.Path);
        var catalog = first.Container.Resolve<IRobotPointCatalog>();
        // A second host writes the document after the first host's catalog was resolved, so the
        // first catalog's baseline is stale.
        using (var other = TestHost.Load(folder.Path))
            other.Container.Resolve<IRobotPointCatalog>().CreateRobot("Other");

        Assert.Throws<IOException>(() => catalog.CreateRobot("Mine"));
        // The failed create does not keep "Mine"; the catalog now shows the document's content,
        // "Other".
        Assert.Equal(["Other"], catalog.GetConfiguredRobotNames());
    }
}
