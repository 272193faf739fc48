/*
 * Stores repository items as files under a base folder. Rules are .rule files in category
 * subfolders, templates are .rtpl files and the execution plan is one fixed-name file in the base
 * folder, and reference assemblies are .dll or .exe files in an Assembly subfolder. GetPath maps
 * an item to its file for adding, updating, deleting, renaming and reading. Listing works the
 * other way: GetRepositoryItems scans a folder, recursing when asked, and rebuilds items from the
 * paths it finds, taking the category from the folder relative to the base. DeleteItem also
 * removes folders left empty, stopping at the base folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace Enigma.RulesEngine
{
    public class FilesystemRuleRepository : IRuleRepository
    {
        const string RuleExtention = ".rule";
        const string RuleTemplateExtention = ".rtpl";
        const string ExecutionPlanPath = "ExecutionPlan.epln";
        const string AssemblyDirectory = "Assembly";

        /// <summary>
        /// Root of every item path; GetRepositoryItems cuts its length off each found folder to get
        /// a rule's category.
        /// </summary>
        private string _baseDirectory;

        public FilesystemRuleRepository(string baseDirectory)
        {
            // Kept in the form Path.GetDirectoryName gives for the paths under it (no trailing
            // separator), so it matches the folders and categories derived from those paths.
            _baseDirectory = Path.GetDirectoryName(Path.Combine(baseDirectory, ExecutionPlanPath));
        }        
        
        public IEnumerable<RepositoryItem> ListRules()
        {
            // An empty category maps to the base folder, so together with true this lists every
            // rule in the repository.
            return ListRules("", true);
        }

        public IEnumerable<RepositoryItem> ListRules(string category)
        {
            // Lists only the rules directly in the category's folder, not those in its subfolders.
            return ListRules(category, false);
        }

        public IEnumerable<RepositoryItem> ListRules(string category, bool includeSubcategories)
        {
            // Passing null makes GetRepositoryItems start a fresh result list that its recursive
            // calls then share.
            return GetRepositoryItems(null, RepositoryItemType.Rule, GetCategoryDirectory(category), includeSubcategories);
        }

        public IEnumerable<RepositoryItem> ListByType(RepositoryItemType type)
        {
            // Only rules are searched recursively; the plan and templates are looked for in the
            // base folder alone, and assemblies in the Assembly folder alone.
            switch(type)
            {
                case RepositoryItemType.ExecutionPlan:
                    return GetRepositoryItems(null, RepositoryItemType.ExecutionPlan, GetCategoryDirectory(""), false);

                case RepositoryItemType.ReferenceAssembly:
                    // GetRepositoryItems checks that this folder exists, so a repository with no
                    // Assembly folder yields an empty list instead of an error.
                    return GetRepositoryItems(null, RepositoryItemType.ReferenceAssembly, GetCategoryDirectory(AssemblyDirectory), false);
                
                case RepositoryItemType.RuleTemplate:
                    return GetRepositoryItems(null, RepositoryItemType.RuleTemplate, GetCategoryDirectory(""), false);

                case RepositoryItemType.Rule:
                    return GetRepositoryItems(null, RepositoryItemType.Rule, GetCategoryDirectory(""), true);

                default:
                    throw new InvalidOperationException("Invalid RepositoryItemType!");
            }
        }

        public void AddItem(RepositoryItem item, byte[] contents)
        {
            string path = GetPath(item);

            // Creates any missing category folders first; File.WriteAllBytes then overwrites a
            // file already at the path.
            Directory.CreateDirectory(Path.GetDirectoryName(path));

            File.WriteAllBytes(path, contents);
        }

        public void UpdateItem(RepositoryItem item, byte[] contents)
        {
            string path = GetPath(item);

            // Unlike AddItem, an update needs the item's file to exist already.
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("Repository item not found");
            }

            File.WriteAllBytes(path, contents);
        }

        public void DeleteItem(RepositoryItem item)
        {
            string path = GetPath(item);

            if (!File.Exists(path))
            {
                throw new FileNotFoundException("Repository item not found");
            }
            
            File.Delete(path);

            // Walks up from the deleted file's folder, removing each folder that has no files and
            // no subfolders; deleting base\Sales\East\a.rule when it was East's only file removes
            // East, then Sales if it is now empty, and stops at the base folder.
            path = Path.GetDirectoryName(path);
            while ((Directory.GetFiles(path).Length == 0) && (Directory.GetDirectories(path).Length == 0))
            {
                // Case-insensitive because Windows paths are; the constructor keeps the base
                // directory in the same form as the derived path.
                if (string.Compare(path, _baseDirectory, true) == 0)
                {
                    // don't delete the root folder
                    return;
                }
                    
                Directory.Delete(path);
                path = Path.GetDirectoryName(path);
            }
        }

        public void RenameItem(RepositoryItem origName, RepositoryItem newName)
        {
            // File.Move needs the new path's folder to exist and no file to be there yet; no
            // folder is created here and emptied folders are not removed.
            string path = GetPath(origName);
            string newPath = GetPath(newName);

            File.Move(path, newPath);
        }

        public byte[] GetContents(RepositoryItem item)
        {
            string path = GetPath(item);

            return File.ReadAllBytes(path);
        }

        public byte[][] GetContents(RepositoryItem[] items)
        {
            List<byte[]> arrays = new List<byte[]>();
            // Results keep the order of items; a missing file throws and no partial array is
            // returned.
            foreach (RepositoryItem item in items)
            {
                arrays.Add(GetContents(item));
            }

            return arrays.ToArray();
        }

        private List<RepositoryItem> GetRepositoryItems(List<RepositoryItem> items, RepositoryItemType type, string directory, bool includeSubdirectories)
        {
            //
            // Get all matching paths in the specified directory
            //
            List<string> paths = new List<string>();
            // Top-level calls pass null; recursive calls pass the same list so all folders fill
            // one result.
            if (items == null)
            {
                items = new List<RepositoryItem>();
            }
            switch (type)
            {
                case RepositoryItemType.Rule:
                    // Directory.GetFiles throws DirectoryNotFoundException when the category
                    // folder doesn't exist.
                    paths.AddRange(Directory.GetFiles(directory, "*" + RuleExtention));
                    break;

                case RepositoryItemType.RuleTemplate:
                    paths.AddRange(Directory.GetFiles(directory, "*" + RuleTemplateExtention));
                    break;

                case RepositoryItemType.ExecutionPlan:
                    paths.AddRange(Directory.GetFiles(directory, ExecutionPlanPath));
                    break;
                    
                case RepositoryItemType.ReferenceAssembly:
                    if (Directory.Exists(directory))
                    {
                        paths.AddRange(Directory.GetFiles(directory, "*.dll"));
                        paths.AddRange(Directory.GetFiles(directory, "*.exe"));
                    }
                    break;
                    
                default:
                    throw new InvalidOperationException("Invalid RepositoryItemType!");
            }
            // Files of one folder are sorted by path and added before any subfolder is visited, so
            // results come depth-first in name order.
            paths.Sort();

            //
            // Add the results of those paths to the item list
            //
            string category;
            RepositoryItem item;
            foreach (string path in paths)
            {
                // With base C:\Repo and file C:\Repo\Sales\East\a.rule, the folder
                // C:\Repo\Sales\East minus the base gives \Sales\East, and dropping the leading
                // separator gives Sales\East; a file directly in the base gives an empty category.
                category = Path.GetDirectoryName(path).Substring(_baseDirectory.Length);
                if (category.StartsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    category = category.Substring(1);
                }

                item = new RepositoryItem();
                // Only rules carry a category, since GetPath places every other type in a fixed
                // folder.
                if (type == RepositoryItemType.Rule)
                {
                    item.Category = category;
                }
                else
                {
                    item.Category = null;
                }
                // Assembly names keep their extension because both .dll and .exe occur and GetPath
                // appends none; rule and template names drop theirs because GetPath appends it
                // back.
                if (type == RepositoryItemType.ReferenceAssembly)
                {
                    item.Name = Path.GetFileName(path);                
                }
                else if (type == RepositoryItemType.ExecutionPlan)
                {
                    item.Name = null;
                }
                else
                {
                    item.Name = Path.GetFileNameWithoutExtension(path);
                }
                item.Type = type;

                items.Add(item);
            }

            //
            // recursively add any results from any sub-directories
            //
            if (includeSubdirectories)
            {
                // Subfolders are sorted as well, so the recursion order does not depend on the
                // order the filesystem returns.
                List<string> subdirectories = new List<string>();
                subdirectories.AddRange(Directory.GetDirectories(directory));
                subdirectories.Sort();
                
                foreach (string subdir in subdirectories)
                {
                    GetRepositoryItems(items, type, subdir, includeSubdirectories);
                }
            }

            return items;
        }

        private string GetCategoryDirectory(string category)
        {
            // A null or empty category means the base folder itself.
            if (string.IsNullOrEmpty(category))
            {
                return _baseDirectory;
            }
            else
            {
                return Path.Combine(_baseDirectory, category);
            }
        }

        private string GetPath(RepositoryItem item)
        {
            // For example, a rule with Category Sales and Name Discount maps to
            // base\Sales\Discount.rule, the inverse of how listing builds items from paths.
            switch (item.Type)
            {
                case RepositoryItemType.ExecutionPlan:
                    return Path.Combine(_baseDirectory, ExecutionPlanPath);

                case RepositoryItemType.ReferenceAssembly:
                    return Path.Combine(_baseDirectory, AssemblyDirectory, item.Name);
                
                case RepositoryItemType.RuleTemplate:
                    return Path.Combine(_baseDirectory, item.Name) + RuleTemplateExtention;

                case RepositoryItemType.Rule:
                    return Path.Combine(_baseDirectory, item.Category, item.Name) + RuleExtention;

                default:
                    throw new InvalidOperationException("Invalid RepositoryItemType!");
            }

        }
    }
}
