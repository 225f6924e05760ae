/*
 * Builds and exports a tree of viewable items. WUIDContainer describes one format or function name
 * with its module and media types, and WUIDRegistry is a static map from those names to their
 * containers, shared by every view. Each ViewableObject is a file, an archive entry or a virtual
 * folder. Detect picks its WUID, and ExpandArchive runs the module's Unpack to create children,
 * fixes up their offsets and sizes, binds them to other files by filename, sorts them into folders
 * from path-style names and then detects each child. FindByName resolves paths through this tree,
 * expanding archives on the way, and ExportToDirectory walks it to write converted or raw files.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using WombatCommon.Codec;
using WombatCommon.Waffle;

namespace WombatCommon
{
    public class WUIDContainer
    {
        /// <summary>
        /// WUID name
        /// </summary>
        public string m_WUID;

        /// <summary>
        /// Does this have an Unpack step and can we populate the Viewable Children with runtime data.
        /// </summary>
        public bool IsArchive;

        /// <summary>
        /// Is this a plugin module rather than a file format module?
        /// If it's a file format module then all detections ignore this entry.
        /// </summary>
        public bool IsFunction;

        /// <summary>
        /// The module under which this WUID resides.
        /// </summary>
        public Module m_module;

        /// <summary>
        /// Which media types can this provide.
        /// </summary>
        public HashSet<string> MediaTypes = new HashSet<string>();

        public WUIDContainer(string WUID)
        {
            m_WUID = WUID;
        }

        /// <summary>
        /// UI folder name from media type - Images, Levels, Music, Palettes, Sound, Text
        /// </summary>
        public string MediaTypeName
        {
            get
            {
                // Checks in a fixed order, so a container offering both image and palette is filed
                // under Images. Null means none of these types, and export then writes straight
                // into the current directory.
                if (MediaTypes.Contains("image"))
                    return "Images";
                if (MediaTypes.Contains("text") || MediaTypes.Contains("b800-text"))
                    return "Text";
                if (MediaTypes.Contains("level"))
                    return "Levels";
                if (MediaTypes.Contains("sound"))
                    return "Sound";
                if (MediaTypes.Contains("music"))
                    return "Music";
                if (MediaTypes.Contains("palette"))
                    return "Palettes";

                return null;
            }
        }
    }

    /// <summary>
    /// Registers all WUID names, linking them back to the owning module.
    /// Allows any view to look up another codec by name without knowing which module owns it.
    /// </summary>
    public static class WUIDRegistry
    {
        static Dictionary<string, WUIDContainer> m_WUIDs = new Dictionary<string, WUIDContainer>();

        public static void Add(Module module)
        {
            // Dictionary.Add throws ArgumentException when a WUID is already registered, so names
            // must be unique across modules. Entries added before the duplicate stay registered.
            foreach (var m in module.m_WUIDs)
                m_WUIDs.Add(m.m_WUID, m);
        }

        public static void Remove(Module module)
        {
            // Removes by name only, whichever module registered it.
            foreach (var m in module.m_WUIDs)
                m_WUIDs.Remove(m.m_WUID);
        }

        public static WUIDContainer Find(string name)
        {
            WUIDContainer WUID;
            // Returns null for an unknown name.
            m_WUIDs.TryGetValue(name, out WUID);
            return WUID;
        }
    }

    public class ViewableObject
    {
        /// <summary>
        /// Root structure if Plugin is being applied to entire stream.
        /// Otherwise this is an "Offset/size" structure.
        /// </summary>
        public List<ViewableObject> Children = new List<ViewableObject>();

        /// <summary>
        /// Stream and symbols
        /// </summary>
        public IDataSource DataSource;
        public SymbolTable SymbolTable;

        /// <summary>
        /// Which WUID touched the file last.
        /// </summary>
        public WUIDContainer WUID;

        /// <summary>
        /// Stores the table data from the view, so we don't have to re-run a billion views.
        /// </summary>
        public SymbolTable SubTable;

        /// <summary>
        /// Used by virtual nodes to represent folders.
        /// </summary>
        public string FolderName;

        /// <summary>
        /// WinForm tree node. Used to remove or manipulate display node of plugins.
        /// </summary>
        public object UIElement;

        /// <summary>
        /// Parent for traversing the tree backwards.
        /// </summary>
        public ViewableObject Parent;

        /// <summary>
        /// For WUIDContainer IsArchive entities, this ensures the archive has only been processed once.
        /// </summary>
        public bool ArchiveProcessed;
        public bool ArchiveListed;
        public string ArchiveError;

        public ViewableObject GetFolder(string name)
        {
            // Matches the exact FolderName on direct children only. Folders are created with
            // lower-case names, so callers pass lower-cased names.
            foreach (ViewableObject c in Children)
            {
                if (c.FolderName == name)
                    return c;
            }
            return null;
        }

        public void ExpandArchive()
        {
            // Set before unpacking so that FindInternal lookups made during expansion do not
            // expand this archive again.
            ArchiveProcessed = true;
            var results = WUID.m_module.Run(this, WUID.m_WUID, Module.RunMode.Unpack);
            // Children is replaced only when Unpack succeeds with a list of items. Otherwise the
            // Unpack error text is kept, and the existing children are still detected below.
            if (results.Error == null && results.ReturnedObject is List<ViewableObject>)
            {
                Children = results.ReturnedObject as List<ViewableObject>;
                try
                {
                    // Parent links must be set first because filename lookups in
                    // ReplaceChildrenWithCustomFilename search through ancestors.
                    foreach (ViewableObject v in Children)
                        v.Parent = this;

                    // Fixups run before the filename step, which looks for the clamp created here
                    // and re-points it at the named file.
                    ApplyChildFixups(DataSource);
                    ReplaceChildrenWithCustomFilename();

                    List<ViewableObject> rootLevel = new List<ViewableObject>();
                    // Iterates over a copy because entries are moved between Children lists inside
                    // the loop.
                    rootLevel.AddRange(Children);

                    foreach (ViewableObject v in rootLevel) //single level of filenames that is directory based, for example STUFF.DAT/IMAGES/BORDER.IMG
                    {
                        ViewableObject currentFolderView = this;

                        // A name is required. For example, "IMAGES/BORDER.IMG" becomes the entry
                        // name "border.img" inside a folder "images", which is created under this
                        // node if missing. Single-part names keep their case.
                        List<string> directories = v.SymbolTable.GetOrThrowString("name").Split('\\', '/').ToList<string>();
                        if (directories.Count > 1)
                        {
                            v.SymbolTable.SetLocal("name", directories[directories.Count - 1].ToLower());
                            v.DataSource.Name = directories[directories.Count - 1].ToLower();
                        }
                        directories.RemoveAt(directories.Count - 1);
                        // Walks or creates one folder level per remaining path part.
                        while (directories.Count > 0)
                        {
                            ViewableObject next = currentFolderView.GetFolder(directories[0].ToLower());
                            if (next == null)
                            {
                                next = new ViewableObject();
                                next.Parent = currentFolderView;
                                currentFolderView.Children.Add(next);
                                next.FolderName = directories[0].ToLower();
                            }

                            currentFolderView = next;
                            directories.RemoveAt(0);
                        }

                        // Entries without directories stay where they are.
                        if (v.Parent != currentFolderView)
                        {
                            v.Parent.Children.Remove(v);
                            v.Parent = currentFolderView;
                            currentFolderView.Children.Add(v);
                        }
                    }
                }
                catch (WaffleRuntimeErrorBase ex)
                {
                    // Only script runtime errors are captured, and later entries are left
                    // unplaced; other exceptions propagate.
                    ArchiveError = ex.ToString();
                }
            }
            else
                ArchiveError = results.Error;
            foreach (ViewableObject c in Children)
            {
                try
                {
                    // Passing true lets children be checked even when the module has no detectors,
                    // and folder nodes pass it on to their own children. A failure is recorded,
                    // and the remaining children are still detected.
                    c.Detect(WUID.m_module, true);
                }
                catch (WaffleRuntimeErrorBase ex)
                {
                    ArchiveError = ex.ToString();
                }
            }
        }

        public void ApplyChildFixups(IDataSource parent)
        {
            for (int i = 0; i < Children.Count; i++)
            {
                // Entries with neither offset nor size are left without a clamp.
                if (Children[i].SymbolTable.Has("offset") || Children[i].SymbolTable.Has("size"))
                {
                    if (!Children[i].SymbolTable.Has("offset"))
                    {
                        if (i == 0)
                        {
                            // The first entry defaults to data-start, or 0. The value is cast to
                            // long, so the long Add overload runs and no first-offset is written
                            // to the parent.
                            Children[i].SymbolTable.Add("offset", (long)Children[i].SymbolTable.GetIntOrDefault("data-start", 0));
                        }
                        else
                        {
                            // Packs entries back to back: the previous offset plus the previous
                            // size.
                            Children[i].SymbolTable.Add("offset", (long)(Children[i - 1].SymbolTable.GetOrThrowInt("offset") + Children[i - 1].SymbolTable.GetOrThrowInt("size")));
                        }
                    }
                    if (!Children[i].SymbolTable.Has("size"))
                    {
                        // Each size runs to the next entry's offset, or for the last entry to the
                        // end of the parent stream. For example, offsets 0, 100 and 250 in a
                        // 400-byte stream give sizes 100, 150 and 150. The next entry must already
                        // hold an offset, or GetOrThrowInt throws.
                        if (i == Children.Count - 1)
                        {
                            Children[i].SymbolTable.Add("size", parent.DataStream.Size - Children[i].SymbolTable.GetOrThrowInt("offset"));
                        }
                        else
                        {
                            Children[i].SymbolTable.Add("size", (long)(Children[i + 1].SymbolTable.GetOrThrowInt("offset") - Children[i].SymbolTable.GetOrThrowInt("offset")));
                        }
                    }

                    // The clamp exposes only the entry's offset/size window of the parent source
                    // and carries the entry's name.
                    DataSourceClamp c = new DataSourceClamp(parent, Children[i].SymbolTable.GetOrThrowInt("offset"), Children[i].SymbolTable.GetOrThrowInt("size"), Children[i].SymbolTable.GetOrThrowString("name"));
                    if (Children[i].DataSource == null)
                    {
                        Children[i].DataSource = c;
                    }
                    else
                    { //was already set invisibly by module Run(), reuse
                        // The existing source object is kept and given the clamp through
                        // ReparentTop.
                        Children[i].DataSource.ReparentTop(c);
                    }
                }
            }
        }

        public void ReplaceChildrenWithCustomFilename()
        {
            for (int i = 0; i < Children.Count; i++)
            {
                if (Children[i].SymbolTable.Has("filename"))
                {
                    // filename names another file, looked up from this entry through its children
                    // and then its ancestors' children. The entry's clamp then reads from that
                    // file instead of the archive. A non-string filename throws a type error.
                    ViewableObject namedFile = Children[i].FindByName(Children[i].SymbolTable.Get("filename"));
                    if (namedFile == null)
                        throw new RuntimeCannotFindFileException(Children[i].SymbolTable.GetOrThrowString("filename"));

                    IDataSource ds = Children[i].DataSource;
                    // Finds the nearest clamp in the entry's source chain.
                    while (ds != null && !(ds is DataSourceClamp))
                        ds = ds.Parent;
                    // With no offset or size there is no clamp yet: the entry is the whole file.
                    if (ds == null)
                    {
                        ds = new DataSourceClamp(null, 0, (int)namedFile.DataSource.Size, Children[i].SymbolTable.GetOrThrowString("name"));
                        if (Children[i].DataSource == null)
                            Children[i].DataSource = ds;
                        else
                            Children[i].DataSource.ReparentTop(ds);
                    }
                    // Re-pointing the clamp's parent makes its window read from the named file.
                    ds.Parent = namedFile.DataSource;
                    // Removed so the filename is not resolved again.
                    Children[i].SymbolTable.Remove("filename");
                }
            }
        }

        public void Detect(Module module, bool WUIDChosenViaScript)
        {
            // Virtual folders have no data of their own, so they only pass detection to their
            // children.
            if (FolderName != null)
            {
                foreach (ViewableObject child in Children)
                    child.Detect(module, WUIDChosenViaScript);
                return;
            }

            if (module.DetectorCount > 0 || WUIDChosenViaScript)
            {
                // A script may name the WUID directly under __@__WUID, possibly set in an outer
                // scope, and this overrides detection. An unknown name falls back to an assembly
                // codec bound to this module, or else throws RuntimeMissingCodecException.
                if (SymbolTable != null && SymbolTable.Has("__@__WUID"))
                {
                    string scriptWUID = SymbolTable.GetOrThrowString("__@__WUID");
                    WUID = WUIDRegistry.Find(scriptWUID);
                    if (WUID == null)
                    {
                        if (AssemblyCodecRegistry.Has(scriptWUID))
                        {
                            WUID = new WUIDContainer(scriptWUID);
                            WUID.m_module = module;
                            WUID.MediaTypes = AssemblyCodecRegistry.GetImplements(scriptWUID);
                        }
                        else
                            throw new RuntimeMissingCodecException(scriptWUID);
                    }
                    // Removed from the nearest scope so it is not applied again.
                    SymbolTable.Remove("__@__WUID");
                    return;
                }

                IDataSource originalSource = DataSource;

                //exe packer build-in minization detection.
                if (originalSource is DataSourceFile && (originalSource as DataSourceFile).Fullname.ToLower().EndsWith(".exe"))
                {
                    // For .exe files, the exe-DOS view reports any packer in file-format's
                    // exe-compression. When that is set, the source is wrapped in a
                    // DataSourceRunFunction with a copy of that scope, so detection sees the
                    // function's output. The wrapped source stays in place after a successful
                    // detection run.
                    var exerun = WUIDRegistry.Find("exe-DOS").m_module.Run(this, "exe-DOS", Module.RunMode.ViewSymbols);
                    if (exerun.Error == null)
                    {
                        SymbolTable exeFormat = exerun.Table.Get("file-format") as SymbolTable;
                        if (exeFormat != null && exeFormat.GetString("exe-compression") != "")
                        {
                            DataSource = new DataSourceRunFunction(DataSource, exeFormat.GetString("exe-compression"), exeFormat.CloneJustThisUnflattenedNoFile());
                        }
                    }
                }

                Module.RunResult res;
                try
                {
                    // Any exception here restores the source from before the exe wrapping and
                    // leaves WUID unchanged.
                    res = module.Run(this, "", Module.RunMode.FindWUID);
                }
                catch
                {
                    DataSource = originalSource;
                    return;
                }

                if (res.Error == null && res.ReturnedObject is Module.FindWUIDResult)
                {
                    var found = res.ReturnedObject as Module.FindWUIDResult;

                    // A registry hit also keeps the detector's table in SubTable. A miss falls
                    // back to an assembly codec bound to this module, and no SubTable is kept.
                    WUID = WUIDRegistry.Find(found.Name);
                    if (WUID != null && found.Table != null)
                    {
                        SubTable = found.Table;
                    }

                    if (WUID == null && AssemblyCodecRegistry.Has(found.Name))
                    {
                        WUID = new WUIDContainer(found.Name);
                        WUID.m_module = module;
                        WUID.MediaTypes = AssemblyCodecRegistry.GetImplements(found.Name);
                    }

                    // A folder value from the run's table is copied into this node's symbols, and
                    // a table is created if needed.
                    if (res.Table.Has("folder"))
                    {
                        if (SymbolTable == null)
                            SymbolTable = new SymbolTable();
                        SymbolTable.Add("folder", res.Table.Get("folder"));
                        return;
                    }
                }
            }
            else if (module.NonFunctionWUIDCount == 1)
            {
                // With no detectors and no script choice, a module with exactly one non-function
                // WUID uses it directly; otherwise WUID stays as it was.
                WUID = module.m_WUIDs.Where(x => !x.IsFunction).First();
            }
        }

        public ViewableObject FindByName(object name)
        {
            if (!(name is string))
                throw new RuntimeInvalidTypeException("from filename");

            // Each part is trimmed and lower-cased, so "Images/Border.img" searches "images" and
            // then "border.img". FindInternal falls back to ancestors, so a part may match a node
            // above the current one.
            string[] path = (name as string).Split('\\', '/');
            ViewableObject current = this;
            foreach (string p in path)
            {
                string search = p.ToLower().Trim();
                current = current.FindInternal(search);
                if (current == null)
                    return null;
            }
            return current;
        }

        public void ExportToDirectory(string exportLocation)
        {
            if (FolderName != null)
                exportLocation = ExportSubPath(exportLocation, FolderName);

            // Archives are expanded on demand so that their entries get exported.
            if (WUID != null && WUID.IsArchive)
            {
                if (!ArchiveProcessed)
                    ExpandArchive();
            }

            // A file with children is exported as a directory named after its data source.
            if (FolderName == null && Children.Count > 0)
                exportLocation = ExportSubPath(exportLocation, DataSource.Name);

            System.IO.Directory.CreateDirectory(exportLocation);
            // A detected leaf is converted. For example, "border.img" with media type image
            // becomes the base path <dir>/Images/border, and ExportToFile adds each codec's
            // extension.
            if (WUID != null && Children.Count == 0)
            {
                string saveBase = DataSource.Name;
                if (saveBase.LastIndexOf('.') != -1)
                    saveBase = saveBase.Substring(0, saveBase.LastIndexOf('.'));
                if (WUID.MediaTypeName != null)
                {
                    exportLocation = exportLocation + System.IO.Path.DirectorySeparatorChar + WUID.MediaTypeName;
                    System.IO.Directory.CreateDirectory(exportLocation);
                }
                ExportToFile(exportLocation + System.IO.Path.DirectorySeparatorChar + saveBase, false); //note: can't use File.Exist to find %'s as that uses a different format
            }
            else if (Children.Count == 0)
            {
                // Undetected leaves are written as raw bytes under their own name.
                DataSource.DataStream.SaveToFile(ExportSubPath(exportLocation, DataSource.Name));
            }

            foreach (ViewableObject c in Children)
            {
                c.ExportToDirectory(exportLocation);
            }
        }

        public void ExportToFile(string exportLocation, bool customExtension)
        {
            // Runs the WUID in View mode and offers its results to every ICodecFinal codec. Each
            // codec that bakes a non-null result writes its own file, so one item can produce
            // several files.
            var run = WUID.m_module.Run(this, WUID.m_WUID, Module.RunMode.View);
            foreach (var codec in CodecRegistry.m_codecs)
            {
                if (codec.Value is ICodecFinal)
                {
                    try
                    {
                        var b = (codec.Value as ICodecFinal).Bake(run.CodecResults);
                        if (b != null)
                        {
                            // customExtension means exportLocation is already the full file path.
                            b.Producer.SaveFile(b, customExtension ? exportLocation : exportLocation + "." + b.Producer.GetSaveExtension());
                        }
                    }
                    catch (WaffleRuntimeErrorBase ex)
                    {
                        // A script error in one codec does not stop the others.
                        run.Error = ex.ToString();
                    }
                }
            }
        }

        private static string ExportSubPath(string baseDir, string name)
        {
            // Returns the combined path without normalising it, but only after checking that its
            // full form lies under baseDir. For example, a name of "../x" resolves outside the
            // base and throws RuntimeCannotFindFileException.
            string combined = baseDir + System.IO.Path.DirectorySeparatorChar + name;
            string root = System.IO.Path.GetFullPath(baseDir + System.IO.Path.DirectorySeparatorChar);
            // A trailing separator is ensured so that a base of out does not accept out2.
            if (!root.EndsWith("\\") && !root.EndsWith("/"))
                root = root + System.IO.Path.DirectorySeparatorChar;
            string full = System.IO.Path.GetFullPath(combined);
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new RuntimeCannotFindFileException(name);
            return combined;
        }

        private ViewableObject FindInternal(string name)
        {
            foreach (ViewableObject v in Children)
            {
                // Folders match by FolderName and files by their data source name, both compared
                // in lower case.
                if (v.FolderName != null)
                {
                    if (v.FolderName.ToLower() == name)
                        return v;
                }
                else if (v.DataSource != null && (v.DataSource.Name.ToLower() == name))
                {
                    // An archive is expanded on its first match so the next path part can see its
                    // entries.
                    if (v.WUID != null && v.WUID.IsArchive && !v.ArchiveProcessed)
                        v.ExpandArchive();
                    return v;
                }
            }

            // Not found among the children, so the search continues in the parent; entries of
            // siblings and ancestors are visible too, and the root returns null.
            if (Parent == null)
                return null;

            return Parent.FindInternal(name);
        }
    }
}
