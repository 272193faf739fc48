/*
 * Keeps repository items as entries of one zip archive through Ionic.Zip. Each public method opens
 * the archive at the stored path, works on it and, for changes, saves it before disposing it, so
 * nothing stays open between calls. GetPath maps an item to an entry name, with rules under
 * category folders, templates and the plan at the root and assemblies under Assembly.
 * GetRepositoryItems goes the other way, filtering every entry by extension and folder. Adding
 * refuses an existing entry, updating the plan creates it when absent, and the plan can be neither
 * deleted nor renamed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using Ionic.Zip;

namespace Enigma.RulesEngine
{
    public class ZipfileRuleRepository : IRuleRepository 
    {
        const string RuleExtention = ".rule";
        const string RuleTemplateExtention = ".rtpl";
        const string ExecutionPlanPath = "ExecutionPlan.epln";
        const string AssemblyDirectory = "Assembly";

        /// <summary>
        /// The archive must already exist, for example one made by CreateEmptyRepository, because
        /// every call opens it with ZipFile.Read.
        /// </summary>
        private string _repositoryPath;

        public ZipfileRuleRepository(string repositoryPath)
        {
            _repositoryPath = repositoryPath;
        }

        public static void CreateEmptyRepository(string path)
        {
            ZipFile zip = new ZipFile();
            // Writes an archive with no entries, which later calls can open and fill.
            zip.Save(path);
        }

        public IEnumerable<RepositoryItem> ListRules()
        {
            return ListRules("", true);
        }

        public IEnumerable<RepositoryItem> ListRules(string category)
        {
            return ListRules(category, false);
        }

        public IEnumerable<RepositoryItem> ListRules(string category, bool includeSubcategories)
        {
            // The category is matched against entry folder names as a string prefix, not against
            // real folders, so a missing category simply gives an empty list.
            return GetRepositoryItems(RepositoryItemType.Rule, category, includeSubcategories);
        }

        public IEnumerable<RepositoryItem> ListByType(RepositoryItemType type)
        {
            switch (type)
            {
                case RepositoryItemType.ExecutionPlan:
                    return GetRepositoryItems(RepositoryItemType.ExecutionPlan, "", false);

                case RepositoryItemType.ReferenceAssembly:
                    // Without subdirectories, only entries directly under Assembly are listed.
                    return GetRepositoryItems(RepositoryItemType.ReferenceAssembly, AssemblyDirectory, false);

                case RepositoryItemType.RuleTemplate:
                    return GetRepositoryItems(RepositoryItemType.RuleTemplate, "", false);

                case RepositoryItemType.Rule:
                    return GetRepositoryItems(RepositoryItemType.Rule, "", true);

                default:
                    throw new InvalidOperationException("Invalid RepositoryItemType!");
            }
        }

        public void AddItem(RepositoryItem item, byte[] contents)
        {
            string pathInZip = GetPath(item);

            using (ZipFile zip = ZipFile.Read(_repositoryPath))
            {
                // Unlike the filesystem repository, adding never overwrites; a duplicate entry
                // name throws IOException.
                if (zip.ContainsEntry(pathInZip))
                {
                    throw new IOException("Repository item already exists");
                }

                zip.AddEntry(pathInZip, contents);
                zip.Save();
            }
        }

        public void UpdateItem(RepositoryItem item, byte[] contents)
        {
            string pathInZip = GetPath(item);

            using (ZipFile zip = ZipFile.Read(_repositoryPath))
            {
                bool exists = zip.ContainsEntry(pathInZip);

                // The execution plan is the one item an update may create, so a new repository can
                // get its plan through UpdateItem.
                if ((item.Type == RepositoryItemType.ExecutionPlan) && !exists)
                {
                    // Added through this open instance; opening the archive a second time to add
                    // it would fail to save over the file this instance holds.
                    zip.AddEntry(pathInZip, contents);
                    // Return right after saving so the not-found check below doesn't apply to the
                    // plan.
                    zip.Save();
                    return;
                }

                if (!exists)
                {
                    throw new FileNotFoundException("Repository item not found");
                }

                zip.UpdateEntry(pathInZip, contents);
                zip.Save();
            }
        }

        public void DeleteItem(RepositoryItem item)
        {
            string pathInZip = GetPath(item);

            // The plan check comes before the archive is opened, so the call fails without
            // touching the file.
            if (item.Type == RepositoryItemType.ExecutionPlan)
            {
                throw new AccessViolationException("Not allowed to delete the Execution Plan");
            }

            using (ZipFile zip = ZipFile.Read(_repositoryPath))
            {
                if (!zip.ContainsEntry(pathInZip))
                {
                    throw new FileNotFoundException("Repository item not found");
                }

                zip.RemoveEntry(pathInZip);
                zip.Save();
            }
        }

        public void RenameItem(RepositoryItem origName, RepositoryItem newName)
        {
            string pathInZip = GetPath(origName);
            string newPathInZip = GetPath(newName);

            if (origName.Type == RepositoryItemType.ExecutionPlan)
            {
                throw new AccessViolationException("Not allowed to rename the Execution Plan");
            }

            using (ZipFile zip = ZipFile.Read(_repositoryPath))
            {
                if (!zip.ContainsEntry(pathInZip))
                {
                    throw new FileNotFoundException("Repository item not found");
                }

                // The entry is not renamed in place: its bytes are extracted to memory, the old
                // entry removed and a new one added under the new name, all written by the single
                // Save.
                ZipEntry entry = zip[pathInZip];
                Byte[] contents;

                using (MemoryStream stream = new MemoryStream())
                {
                    entry.Extract(stream);
                    contents = stream.ToArray();
                }

                zip.RemoveEntry(pathInZip);
                zip.AddEntry(newPathInZip, contents);
                zip.Save();
            }
        }

        public Byte[] GetContents(RepositoryItem item)
        {
            string pathInZip = GetPath(item);

            using (ZipFile zip = ZipFile.Read(_repositoryPath))
            {
                if (!zip.ContainsEntry(pathInZip))
                {
                    throw new FileNotFoundException("Repository item not found");
                }

                ZipEntry entry = zip[pathInZip];

                using (MemoryStream stream = new MemoryStream())
                {
                    entry.Extract(stream);
                    return stream.ToArray();
                }
            }
        }


        public Byte[][] GetContents(RepositoryItem[] items)
        {
            string pathInZip;
            List<Byte[]> byteArrays = new List<Byte[]>();
            // The archive is opened once for every item; results keep the order of items, and any
            // missing entry throws before anything is returned.
            using (ZipFile zip = ZipFile.Read(_repositoryPath))
            {
                foreach (RepositoryItem item in items)
                {
                    pathInZip = GetPath(item);
                    if (!zip.ContainsEntry(pathInZip))
                    {
                        throw new FileNotFoundException("Repository item not found");
                    }

                    ZipEntry entry = zip[pathInZip];
                    using (MemoryStream stream = new MemoryStream())
                    {
                        entry.Extract(stream);
                        byteArrays.Add(stream.ToArray());
                    }
                }
            }
            return byteArrays.ToArray();
        }

        /// <summary>
        /// Entry names use the platform separator from Path.Combine: Category Sales with Name
        /// Discount gives Sales\Discount.rule on Windows, and an empty category gives
        /// Discount.rule.
        /// </summary>
        private String GetPath(RepositoryItem item)
        {
            switch (item.Type)
            {
                case RepositoryItemType.ExecutionPlan:
                    return ExecutionPlanPath;

                case RepositoryItemType.ReferenceAssembly:
                    return Path.Combine(AssemblyDirectory, item.Name);

                case RepositoryItemType.RuleTemplate:
                    return item.Name + RuleTemplateExtention;

                case RepositoryItemType.Rule:      
                    return Path.Combine(item.Category, item.Name) + RuleExtention;

                default:
                    throw new InvalidOperationException("Invalid RepositoryItemType!");
            }
        }

        /// <summary>
        /// Scans every entry in the archive instead of walking folders; the directory argument and
        /// the entry folder names are compared as strings.
        /// </summary>
        private List<RepositoryItem> GetRepositoryItems(RepositoryItemType type, string directory, bool includeSubdirectories)
        {
            List<RepositoryItem> items = new List<RepositoryItem>();
            using (ZipFile zip = ZipFile.Read(_repositoryPath))
            {
                // EntriesSorted yields entries in name order, so listings are deterministic.
                foreach (ZipEntry entry in zip.EntriesSorted)
                {
                    // skip directories
                    if (entry.IsDirectory) continue;

                    // skip all incorrect file types
                    if (type == RepositoryItemType.Rule && !entry.FileName.EndsWith(RuleExtention)) continue;
                    if (type == RepositoryItemType.RuleTemplate && !entry.FileName.EndsWith(RuleTemplateExtention)) continue;
                    if (type == RepositoryItemType.ReferenceAssembly && !(entry.FileName.EndsWith(".dll") || entry.FileName.EndsWith(".exe"))) continue;
                    // An exact name match, so only a plan at the archive root is found.
                    if (type == RepositoryItemType.ExecutionPlan && (entry.FileName != ExecutionPlanPath)) continue;

                    // skip all files not in the specified directory
                    string currentDir = Path.GetDirectoryName(entry.FileName);
                    // The separator is appended so that with directory "Sales" entries under
                    // "SalesArchive" don't match; the empty directory is the root and holds all.
                    if (directory != "" && !(currentDir + Path.DirectorySeparatorChar).StartsWith(directory + Path.DirectorySeparatorChar)) continue;

                    // skip all files in sub directories (unless includeSubdirectories is true)
                    if (!includeSubdirectories && currentDir != directory) continue;

                    RepositoryItem item = new RepositoryItem();
                    if (type == RepositoryItemType.Rule)
                    {
                        // A rule's category is its entry's folder name, and an entry at the root
                        // gets an empty category.
                        item.Category = currentDir;
                    }
                    else
                    {
                        item.Category = null;
                    }
                    if (type == RepositoryItemType.ReferenceAssembly)
                    {
                        // Assemblies keep the extension in the name, since GetPath appends none
                        // for them.
                        item.Name = Path.GetFileName(entry.FileName);
                    }
                    else if (type == RepositoryItemType.ExecutionPlan)
                    {
                        item.Name = null;
                    }
                    else
                    {
                        item.Name = Path.GetFileNameWithoutExtension(entry.FileName);
                    }

                    item.Type = type;

                    items.Add(item);
                }
            }

            return items;
        }
    }
}
