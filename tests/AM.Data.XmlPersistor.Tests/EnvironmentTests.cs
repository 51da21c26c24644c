/*
 * Exercises the environment repository over files written straight to the share: the environment
 * header, filters, computers, variables, locks, auditing records, notifications and licensing.
 * Most tests write files first and then call share.Reread, so the assertions show what the
 * repository makes of those files when it loads them. This includes listing corrupt files and
 * rewriting variables.xml.
 */
using BraviDor.Data.Auditing;
using BraviDor.Data.FileLocking;
using BraviDor.Data.Notification;
using BraviDor.Data.Types;

namespace AM.Data.XmlPersistor.Tests;

public class EnvironmentTests
{
    [Fact]
    public void OpensTheEnvironmentWithItsPathsCredentialsFiltersAndExternalActions()
    {
        using var share = new TestShare();
        var id = Guid.NewGuid();
        // The header carries the name, prefix and service account, and GetCredentials later
        // returns this account.
        FileUtilities.WriteXml(share.ConfigFile(id, "environment.xml"), new BraviDor.Data.Entities.Environment
        {
            Id = id, Name = "Acceptance", Prefix = "A", ServiceAccount = new Credentials { UserName = "svc" }
        });
        FileUtilities.WriteXml(share.ConfigFile(id, "filters.xml"), new List<Filter> { new() { Name = "Windows", Expression = "os" } });
        // These process environment variables are what the registry-named getters return:
        // GetLocalPathFromRegistry returns AMLocalPath, and GetDefaultEnvironmentId returns
        // AMEnvironment.
        System.Environment.SetEnvironmentVariable("AMLocalPath", "/local");
        System.Environment.SetEnvironmentVariable("AMEnvironment", id.ToString());

        var repo = share.Reread(id);

        Assert.Equal(("Acceptance", "A"), (repo.GetEnvironmentName(), repo.GetEnvironment().Prefix));
        Assert.Equal("svc", repo.GetCredentials().UserName);
        Assert.Equal("os", Assert.Single(repo.GetFilters()).Expression);
        // GetEnvironmentPath is the environment folder on the share, and both central path getters
        // return the share root.
        Assert.Equal(share.EnvironmentFile(id), repo.GetEnvironmentPath());
        Assert.Equal((share.Path, share.Path, "/local", id.ToString()),
            (repo.GetCentralPath(), repo.GetCentralPathFromRegistry(), repo.GetLocalPathFromRegistry(), repo.GetDefaultEnvironmentId()));
        // Loading creates the packages folder even though only the header and filters were
        // written.
        Assert.True(Directory.Exists(share.ConfigFile(id, "packages")));

        // A file maps to files/<id>/<name> in the config area. Of the source /somewhere/setup.exe
        // only the name setup.exe is kept, and a folder maps to files/<id> itself.
        var fileId = Guid.NewGuid();
        Assert.Equal(share.ConfigFile(id, "files", fileId.ToString(), "setup.exe"),
            repo.GetPath(new BraviDor.Data.Types.File { Id = fileId, Path = "/somewhere/setup.exe" }, id));
        Assert.Equal(share.ConfigFile(id, "files", fileId.ToString()), repo.GetPath(new Folder { Id = fileId }, id));

        // While no actions file exists the read returns null. Once start.xml is written, it
        // returns the parsed document with root element actions.
        Assert.Null(repo.ReadExternalActions("start"));
        System.IO.File.WriteAllText(share.ConfigFile(id, "actions", "start.xml"), "<actions><action/></actions>");
        Assert.Equal("actions", repo.ReadExternalActions("start").Root.Name.LocalName);
        // Script paths for an action sit in a subfolder named after the action, so
        // actions/start/run.ps1 sits beside actions/start.xml.
        Assert.Equal(share.ConfigFile(id, "actions", "start", "run.ps1"), repo.GetExternalActionPath("start", "run.ps1"));
    }

    [Fact]
    public void ListsACorruptedFileAndLoadsTheRest()
    {
        using var share = new TestShare();
        var id = share.AddEnvironment();
        FileUtilities.WriteXml(share.ConfigFile(id, "computers", "good.xml"), new Computer { Id = Guid.NewGuid(), Name = "PC1" });
        // A truncated XML file sits beside a good one. Loading records bad.xml in the corrupted
        // list and still loads PC1.
        System.IO.File.WriteAllText(share.ConfigFile(id, "computers", "bad.xml"), "<Computer><Id>");

        var repo = share.Reread(id);

        Assert.EndsWith("bad.xml", Assert.Single(repo.GetCorruptedXmlFileList()).Path);
        Assert.Equal("PC1", Assert.Single(repo.GetEnvironment().Computers).Name);
        repo.ClearCorruptedXmlFileList();
        Assert.Empty(repo.GetCorruptedXmlFileList());
    }

    [Fact]
    public void LocksOfAnotherUserAreRefusedAndReportedAsLocked()
    {
        using var share = new TestShare();
        var id = share.AddEnvironment();
        // Two repositories over the same environment act as two users sharing the same lock files.
        var alice = share.Reread(id);
        var bob = share.Reread(id);
        alice.SetCurrentDatamanagerUser("alice");
        bob.SetCurrentDatamanagerUser("bob");
        var objectId = Guid.NewGuid();

        Assert.True(alice.RequestLock(objectId).LockGranted);
        // The second user's request is refused and names the first user as the holder.
        // TryLockConditions then throws for the second user, and IsGraphLocked is true only for
        // the user who does not hold the lock.
        var refused = bob.RequestLock(objectId);
        Assert.Equal((false, "alice"), (refused.LockGranted, refused.LockedBy));
        Assert.Throws<InvalidOperationException>(() => bob.TryLockConditions(objectId));
        Assert.True(bob.IsGraphLocked(objectId));
        Assert.False(alice.IsGraphLocked(objectId));

        // RemoveLocks(false) from the second user leaves the first user's lock in place; only the
        // holder's RemoveLock frees it.
        bob.RemoveLocks(false);
        Assert.True(bob.IsGraphLocked(objectId));
        alice.RemoveLock(objectId);
        Assert.False(bob.IsGraphLocked(objectId));

        bob.RequestLock(objectId);
        // After the second user takes the lock and is reset to the default user, the lock counts
        // as someone else's. RemoveLocks(true) then clears every file in the locks folder.
        bob.ResetCurrentDatamanagerUserToDefault();
        Assert.True(bob.IsGraphLocked(objectId));
        bob.RemoveLocks(true);
        Assert.Empty(Directory.GetFiles(share.EnvironmentFile(id, "locks")));
    }

    [Fact]
    public void AuditingRecordsCarryTheCurrentUserAndNotificationsAreKept()
    {
        using var share = new TestShare();
        var repo = share.Reread(share.AddEnvironment());
        repo.SetCurrentDatamanagerUser("carol");
        var objectId = Guid.NewGuid();

        // The record takes its user from SetCurrentDatamanagerUser, not from a parameter.
        repo.AddAuditingRecord(objectId, "Office", "Package", ChangeType.Modified);

        var record = Assert.Single(repo.ReadAuditingRecords());
        Assert.Equal((objectId, "Office", "Package", ChangeType.Modified, "carol"),
            (record.ObjectId, record.ObjectName, record.ObjectType, record.ChangeType, record.User));
        repo.DeleteAllAuditingRecords();
        Assert.Empty(repo.ReadAuditingRecords());

        // A saved notification reads back as unread. EditFileAsRead sets IsRead, and
        // DeleteNofiticationFiles removes all the notification files.
        repo.SaveNotificationToXml(new NotificationAction { Id = Guid.NewGuid(), Title = "Update", Message = "Done", Date = DateTime.Now });
        var notification = Assert.Single(repo.ReadNotificationFiles());
        Assert.Equal(("Update", false), (notification.Title, notification.IsRead));

        repo.EditFileAsRead(notification);
        Assert.True(Assert.Single(repo.ReadNotificationFiles()).IsRead);
        repo.DeleteNofiticationFiles();
        Assert.Empty(repo.ReadNotificationFiles());
    }

    [Fact]
    public void TheLicenceIsRefused()
    {
        using var share = new TestShare();
        var repo = share.Reread(share.AddEnvironment());

        // With no licence present, CheckLicense refuses with a non-empty message, GetLicenseInfo
        // is null and the grace period is 0.
        var response = repo.CheckLicense();

        Assert.False(response.LicenseIsValid);
        Assert.False(string.IsNullOrEmpty(response.LicenseErrorMessage));
        Assert.Null(repo.GetLicenseInfo());
        Assert.Equal(0, repo.GetGracePeriod());
    }

    [Fact]
    public void OverridesOfADeletedComputerAreDropped()
    {
        using var share = new TestShare();
        var id = share.AddEnvironment();
        var computer = new Computer { Id = Guid.NewGuid(), Name = "PC1" };
        FileUtilities.WriteXml(share.ConfigFile(id, "computers", $"{computer.Id}.xml"), computer);
        // One override points at the computer that has a file, and one at a computer id with no
        // file.
        var variable = new Variable(Guid.NewGuid()) { Id = Guid.NewGuid(), Name = "Path", Value = "C:/", IsGlobal = true };
        variable.Overrides.Add(new VariableOverride { Id = variable.Id, Scope = Scope.Computer, ScopeElementId = computer.Id, Value = "D:/" });
        variable.Overrides.Add(new VariableOverride { Id = variable.Id, Scope = Scope.Computer, ScopeElementId = Guid.NewGuid(), Value = "E:/" });
        FileUtilities.WriteXml(share.ConfigFile(id, "variables.xml"), new List<Variable> { variable });

        // Loading alone rewrites variables.xml: the override for the unknown computer is dropped,
        // and only D:/ remains.
        share.Reread(id);

        var saved = FileUtilities.ReadXml<List<Variable>>(share.ConfigFile(id, "variables.xml"));
        Assert.Equal("D:/", Assert.Single(Assert.Single(saved).Overrides).Value);
    }
}
