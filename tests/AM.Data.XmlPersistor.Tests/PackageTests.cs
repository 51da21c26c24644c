/*
 * Exercises package storage. It covers adding, inserting and updating packages with their
 * variables, action sets and action items, and loading an old package.xml layout that nests action
 * items. It also covers plugin variables with per-computer overrides and variable filters.
 * NewPackage builds the standard fixture that the export tests also use. Tests write through
 * share.Open and mostly check through share.Reread, so what is asserted comes back from the files
 * under packages/<id>, plugins/<id> and variables.xml.
 */
using System.Drawing;
using System.Xml.Linq;
using BraviDor.Data.Auditing;
using BraviDor.Data.Domain.Icons;
using BraviDor.Data.Types;

namespace AM.Data.XmlPersistor.Tests;

public class PackageTests
{
    /// <summary>
    /// Value is the name plus " value", so "InstallPath" gives "InstallPath value", which is
    /// asserted after reading back.
    /// </summary>
    private static AmVariable NewVariable(Guid environmentId, string name, bool isGlobal)
    {
        var variable = AmVariable.NewAmVariable(environmentId);
        (variable.Id, variable.Name, variable.IsGlobal, variable.Value, variable.Type) = (Guid.NewGuid(), name, isGlobal, name + " value", typeof(string));
        return variable;
    }

    /// <summary>
    /// Gives a package one global and one private variable, one action set holding one action item,
    /// and a 4x4 bitmap icon, so every part of the storage is touched.
    /// </summary>
    internal static AmPackage NewPackage(Guid environmentId, string name)
    {
        var package = AmPackage.NewPackage(environmentId);
        (package.Id, package.Name, package.Icon) = (Guid.NewGuid(), name, AmIcon.FromImage(new Bitmap(4, 4)));
        package.GlobalVariables.Add(NewVariable(environmentId, "InstallPath", true));
        package.PrivateVariables.Add(NewVariable(environmentId, "Secret", false));
        // ActionSetId ties each action item to its set, both here and in the old-format XML below.
        var actionSet = new AmActionSet { Id = Guid.NewGuid(), Name = "Install" };
        actionSet.ActionItems.Add(new AmActionItem { Id = Guid.NewGuid(), Name = "Copy", ActionSetId = actionSet.Id });
        package.AllActionSets.Add(actionSet);
        return package;
    }

    [Fact]
    public void PackagesAreAddedReadListedAndDeleted()
    {
        using var share = new TestShare();
        var id = share.AddEnvironment();
        var repo = share.Open(id);
        var package = NewPackage(id, "Office");
        package.AllActionSets[0].ActionItems.Add(new AmActionItem { Name = "Run", ActionSetId = package.AllActionSets[0].Id });

        // The extra item added without an Id still reads back, after the first item and in list
        // order.
        repo.AddPackage(package);

        var read = share.Reread(id).GetPackage(package.Id);
        Assert.Equal("InstallPath value", Assert.Single(read.GlobalVariables).Value);
        Assert.Equal("Secret", Assert.Single(read.PrivateVariables).Name);
        Assert.Equal("Copy Run", string.Join(" ", Assert.Single(read.AllActionSets).ActionItems.Select(a => a.Name)));
        Assert.Equal((false, "T"), (read.Icon.IsEmpty, read.Version.Prefix));
        // The package name is already taken, so the next free name gets the suffix " (1)".
        Assert.Equal("Office (1)", repo.GetAvailablePackageName("Office"));
        Assert.Equal((1, 1), (repo.GetPackageCount(), repo.GetAllPackagesLightweight().Count()));
        Assert.Equal("Office", Assert.Single(repo.GetAllPackages()).Name);
        // GetCollectionVariable finds a package's global variable from the variable id and the
        // package id.
        Assert.Equal("InstallPath", repo.GetCollectionVariable(package.GlobalVariables[0].Id, package.Id).Name);
        Assert.Contains(repo.ReadAuditingRecords(), r => r.ObjectId == package.Id && r.ChangeType == ChangeType.Added);

        // Deleting removes the package folder, and the environment no longer lists the package's
        // variables.
        repo.DeletePackage(package.Id);

        Assert.Null(share.Reread(id).GetPackage(package.Id));
        Assert.False(Directory.Exists(share.ConfigFile(id, "packages", package.Id.ToString())));
        Assert.Empty(share.Reread(id).GetEnvironment().Variables);
    }

    [Fact]
    public void InsertedPackagesStartAtVersionZeroWithThePrefixAndAreUpdatedWhenTheyExist()
    {
        using var share = new TestShare();
        // InsertPackage ignores the given version 7 and prefix X: the stored version is 0, with
        // the environment's prefix ACC.
        var id = share.AddEnvironment(prefix: "ACC");
        var repo = share.Open(id);
        var package = NewPackage(id, "Office");
        package.Version = new AMVersion(7, "X");

        repo.InsertPackage(package);
        var inserted = repo.GetPackage(package.Id);
        Assert.Equal((0, "ACC"), (inserted.Version.VersionNumber, inserted.Version.Prefix));

        inserted.Name = "Office 2";
        // A second insert with an id that is already stored updates that package instead of adding
        // another, so the rename shows up on read.
        repo.InsertPackage(inserted);
        // The auditing record carries the change type passed in, here Modified for a package that
        // did not exist before.
        repo.InsertPackage(NewPackage(id, "Visio"), ChangeType.Modified);

        var read = share.Reread(id);
        Assert.Equal(new[] { "Office 2", "Visio" }, read.GetAllPackages().Select(p => p.Name).OrderBy(n => n));
        Assert.Contains(read.ReadAuditingRecords(), r => r.ObjectName == "Visio" && r.ChangeType == ChangeType.Modified);
        var visio = read.GetAllPackages().Single(p => p.Name == "Visio");
        Assert.Equal((1, 1), (visio.AllActionSets[0].ActionItems.Count, visio.PrivateVariables.Count));
    }

    [Fact]
    public void UpdatingAPackageSavesChangedRemovesDeletedAndRaisesTheVersion()
    {
        using var share = new TestShare();
        var id = share.AddEnvironment();
        var repo = share.Open(id);
        var package = NewPackage(id, "Office");
        var filtered = package.GlobalVariables[0];
        // The filter refers to its own variable and starts with expression (arch); the update
        // below changes it to (os).
        filtered.VariableFilters.Add(new AmVariableFilter { Id = Guid.NewGuid(), Variable = filtered, Value = "x64", FilterExpression = "(arch)" });
        package.PackageCategory = AmPackageCategory.NewPackageCategory(id);
        (package.PackageCategory.Id, package.PackageCategory.Name) = (Guid.NewGuid(), "Apps");
        // The category is stored first, before the package refers to it.
        repo.AddPackageCategory(package.PackageCategory);
        repo.AddPackage(package);

        // The repository is reopened, so the update works on a package read from disk.
        var update = (repo = share.Open(id)).GetPackage(package.Id);
        Assert.Equal("Apps", update.PackageCategory.Name);
        update.PrivateVariables.Clear();
        update.GlobalVariables[0].Value = "D:/";
        update.GlobalVariables[0].VariableFilters[0].FilterExpression = "(os)";
        update.GlobalVariables.Add(NewVariable(id, "Language", true));
        update.AllActionSets[0].ActionItems.Clear();
        update.PackageCategory = null;
        // UpdatePackage runs twice on the same object. The read below still finds a single filter
        // on InstallPath, and the version number 2.
        repo.UpdatePackage(update);
        repo.UpdatePackage(update);

        var read = share.Reread(id).GetPackage(package.Id);
        Assert.Empty(read.PrivateVariables);
        Assert.Null(read.PackageCategory);
        Assert.Empty(read.AllActionSets[0].ActionItems);
        // Clearing the action items also deletes their files from the package's AI folder.
        Assert.Empty(Directory.GetFiles(share.ConfigFile(id, "packages", package.Id.ToString(), "AI")));
        var installPath = read.GlobalVariables.Single(v => v.Name == "InstallPath");
        Assert.Equal(("D:/", "(os)"), (installPath.Value, Assert.Single(installPath.VariableFilters).FilterExpression));
        Assert.Contains(read.GlobalVariables, v => v.Name == "Language");
        Assert.Equal(2, read.Version.VersionNumber);
    }

    [Fact]
    public void AnOldFormatPackageComesBackInTheNewFormatAndSaveActionItemsWritesItsItems()
    {
        using var share = new TestShare();
        var id = share.AddEnvironment();
        var packageId = Guid.NewGuid();
        var actionSetId = Guid.NewGuid();
        var actionItemId = Guid.NewGuid();
        var packageXml = share.ConfigFile(id, "packages", packageId.ToString(), "package.xml");
        // Writes a package.xml with the action items nested inside the ActionSet element instead
        // of in separate files.
        FileUtilities.WriteXml(packageXml, new Package { Id = packageId, Name = "Old", ActionSets = { new ActionSet { Id = actionSetId } } });
        var document = XDocument.Load(packageXml);
        document.Descendants("ActionSet").Single().Add(new XElement("ActionItems",
            new XElement("ActionItem", new XElement("Id", actionItemId), new XElement("Name", "Run"), new XElement("ActionSetId", actionSetId))));
        document.Save(packageXml);

        // Opening the environment converts that layout: the item moves to AI/<item id>.xml, and
        // package.xml no longer holds an ActionItems element.
        var repo = share.Open(id);

        Assert.Equal("Run", repo.GetPackage(packageId).AllActionSets[0].ActionItems.Single().Name);
        var aiFile = share.ConfigFile(id, "packages", packageId.ToString(), "AI", $"{actionItemId}.xml");
        Assert.True(System.IO.File.Exists(aiFile));
        Assert.DoesNotContain("<ActionItems>", System.IO.File.ReadAllText(packageXml));
        Assert.Equal("Run", share.Reread(id).GetPackage(packageId).AllActionSets[0].ActionItems.Single().Name);
        // With the AI folder deleted, SaveActionItems writes the item file again from the package
        // the repository already holds.
        Directory.Delete(Path.GetDirectoryName(aiFile), true);
        repo.SaveActionItems(packageId);
        Assert.True(System.IO.File.Exists(aiFile));
    }

    [Fact]
    public void PluginVariablesAreReadUpdatedAndOverriddenPerScopeElement()
    {
        using var share = new TestShare();
        var id = share.AddEnvironment();
        var pluginId = Guid.NewGuid();
        // The plugin folder holds plugin.xml, icon.png and a variables.xml whose variable comes
        // back as private. The global Server variable sits in the environment's variables.xml,
        // built with the plugin id.
        var pluginFolder = share.ConfigFile(id, "plugins", pluginId.ToString());
        FileUtilities.WriteXml(Path.Combine(pluginFolder, "plugin.xml"), new Plugin { Id = pluginId, Name = "Citrix" });
        new Bitmap(4, 4).Save(Path.Combine(pluginFolder, "icon.png"));
        FileUtilities.WriteXml(Path.Combine(pluginFolder, "variables.xml"), new List<Variable> { new(pluginId) { Id = Guid.NewGuid(), Name = "Key" } });
        var computerId = Guid.NewGuid();
        var server = new Variable(pluginId) { Id = Guid.NewGuid(), Name = "Server", IsGlobal = true, Value = "ctx01" };
        server.Overrides.Add(new VariableOverride { Id = server.Id, Scope = Scope.Computer, ScopeElementId = computerId, Value = "ctx02" });
        FileUtilities.WriteXml(share.ConfigFile(id, "variables.xml"), new List<Variable> { server });
        FileUtilities.WriteXml(share.ConfigFile(id, "computers", $"{computerId}.xml"), new Computer { Id = computerId });
        var repo = share.Open(id);

        var plugin = Assert.Single(repo.GetPlugins());
        Assert.Equal(("Server", "Key"), (Assert.Single(plugin.GlobalVariables).Name, Assert.Single(plugin.PrivateVariables).Name));
        Assert.False(plugin.Icon.IsEmpty);
        // For the computer with an override the result is an AmOverriddenVariable with ctx02. Any
        // other computer id gets the plain AmVariable with ctx01.
        Assert.Equal("ctx02", Assert.IsType<AmOverriddenVariable>(repo.GetPluginVariable(server.Id, pluginId, Scope.Computer, computerId)).Value);
        Assert.Equal("ctx01", Assert.IsType<AmVariable>(repo.GetPluginVariable(server.Id, pluginId, Scope.Computer, Guid.NewGuid())).Value);

        var serverVariable = plugin.GlobalVariables.Single(v => v.Name == "Server");
        serverVariable.Value = "ctx03";
        var added = NewVariable(id, "Farm", true);
        // OriginId ties the new variable to the plugin, and the update adds it to that plugin's
        // globals.
        added.OriginId = pluginId;
        repo.UpdatePluginVariables(new List<AmVariable> { serverVariable, added });

        var read = share.Reread(id).GetPlugin(pluginId);
        Assert.Equal(new[] { "Farm", "Server" }, read.GlobalVariables.Select(v => v.Name).OrderBy(n => n));
        Assert.Equal("ctx03", read.GlobalVariables.Single(v => v.Name == "Server").Value);
        // After Server's value changes, its single computer override remains.
        Assert.Single(read.GlobalVariables.Single(v => v.Name == "Server").Overrides);
    }

    [Fact]
    public void VariableFiltersAreValidatedAddedAndRemoved()
    {
        using var share = new TestShare();
        var id = share.AddEnvironment();
        var repo = share.Open(id);
        var package = NewPackage(id, "Office");
        repo.AddPackage(package);
        var variable = repo.GetPackage(package.Id).GlobalVariables[0];
        // A parenthesis inside double quotes, as in "win)", still validates. By contrast, an
        // expression missing its closing parenthesis and an all-blank expression are both
        // rejected.
        var filter = new AmVariableFilter { Id = Guid.NewGuid(), Variable = variable, Value = "x86", FilterExpression = "(os = \"win)\")" };

        Assert.True(repo.ValidateVariableFilter(filter));
        Assert.False(repo.ValidateVariableFilter(new AmVariableFilter { Variable = variable, FilterExpression = "(os = 'win'" }));
        Assert.False(repo.ValidateVariableFilter(new AmVariableFilter { Variable = variable, FilterExpression = " " }));

        // AddSettingFilter stores the filter on the variable it refers to within the given
        // package, and RemoveSettingFilter takes it off again.
        repo.AddSettingFilter(package.Id, filter);
        Assert.Equal("x86", Assert.Single(share.Reread(id).GetPackage(package.Id).GlobalVariables[0].VariableFilters).Value);
        repo.RemoveSettingFilter(package.Id, filter);
        Assert.Empty(share.Reread(id).GetPackage(package.Id).GlobalVariables[0].VariableFilters);
    }
}
