/*
 * Builds a tree of view models over repository items, where category nodes group items by a
 * category path split on the directory separator. Each node keeps leaf items and subcategories in
 * two separate name-sorted lists, and Children exposes them as one list. A node subscribes to its
 * leaf items' PropertyChanged, so renaming an item raises Children on its parent. GetCategory
 * rebuilds a path by walking Parent links. AddItem and RemoveItem change the tree after it is
 * built, and RemoveItem also drops subcategories that become empty.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
namespace RuleEditor
{
    public class RepositoryItemViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Builds a leaf with no parent, so GetCategory on it returns an empty string.
        /// </summary>
        public RepositoryItemViewModel(Enigma.RulesEngine.RepositoryItem item)
            : this(item, null)
        {
        }

        /// <summary>
        /// A top-level folder with no items, such as "Assemblies" or "Templates".
        /// </summary>
        public RepositoryItemViewModel(string categoryName)
            : this(categoryName, null, null)
        {
        }

        public RepositoryItemViewModel(Enigma.RulesEngine.RepositoryItem item, RepositoryItemViewModel parent)
        {
            // Maps the engine's item type to the local ItemType one-to-one; GetRepositoryItemType
            // performs the reverse mapping.
            switch (item.Type)
            {

                case Enigma.RulesEngine.RepositoryItemType.ExecutionPlan:
                    _type = ItemType.ExecutionPlan;
                    break;
                case Enigma.RulesEngine.RepositoryItemType.ReferenceAssembly:
                    _type = ItemType.ReferenceAssembly;
                    break;
                case Enigma.RulesEngine.RepositoryItemType.Rule:
                    _type = ItemType.Rule;
                    break;
                case Enigma.RulesEngine.RepositoryItemType.RuleTemplate:
                    _type = ItemType.RuleTemplate;
                    break;
            }
            _name = item.Name;
            _parent = parent;

            // Execution plans always show a fixed label instead of the item's own name, and the
            // Name setter will not change it.
            if (_type == ItemType.ExecutionPlan)
            {
                _name = "Execution Plan";
            }
        }

        /// <summary>
        /// Builds a category recursively from the full item list. Example: with categoryName
        /// "Rules" and items in "Rules", "Rules\Pricing" and "Rules\Pricing\Tax", the first becomes
        /// a leaf here. The other two both yield the subcategory path "Rules\Pricing", which is
        /// built once and then finds "Rules\Pricing\Tax" itself.
        /// </summary>
        public RepositoryItemViewModel(string categoryName, RepositoryItemViewModel parent, IEnumerable<Enigma.RulesEngine.RepositoryItem> items)
        {
            List<string> categories = new List<string>();
            _type = ItemType.Category;
            // Only the last path segment is displayed; the full categoryName is used just for
            // matching during construction and is not stored.
            _name = System.IO.Path.GetFileName(categoryName);
            _parent = parent;
            // A null list produces an empty node with no leaves or subcategories.
            if (items == null)
            {
                return;
            }
            foreach (Enigma.RulesEngine.RepositoryItem item in items)
            {
                if (item.Category == categoryName)
                {
                    RepositoryItemViewModel repoItem =new RepositoryItemViewModel(item, this);
                    _items.Add(repoItem);
                    // Only leaf items are subscribed, so a subcategory rename does not raise
                    // Children here.
                    repoItem.PropertyChanged += new PropertyChangedEventHandler(MonitorChildren);
                }
            }

            _items.Sort(delegate(RepositoryItemViewModel x, RepositoryItemViewModel y)
            {
                return string.Compare(x.Name, y.Name);
            });
            foreach (Enigma.RulesEngine.RepositoryItem item in items)
            {
                if (item.Category.StartsWith(categoryName + System.IO.Path.DirectorySeparatorChar))
                {
                    string value = item.Category;
                    // Searches for a separator after the next path segment. For
                    // "Rules\Pricing\Tax" under "Rules" it finds one at index 13, so the value is
                    // cut to "Rules\Pricing"; with no later separator, the whole category is the
                    // direct child.
                    if (value.IndexOf(System.IO.Path.DirectorySeparatorChar, categoryName.Length + 1) > 0)
                    {
                        value = value.Substring(0, value.IndexOf(System.IO.Path.DirectorySeparatorChar, categoryName.Length + 1));
                    }
                    // Several deeper items can share the same next segment, so duplicates are
                    // skipped here to create each subcategory only once.
                    if (!categories.Contains(value))
                    {
                        categories.Add(value);
                    }
                }
            }

            foreach (string category in categories)
            {
                _categories.Add(new RepositoryItemViewModel(category, this, items));
            }
           
            _categories.Sort(delegate(RepositoryItemViewModel x, RepositoryItemViewModel y)
            {
                return string.Compare(x.Name, y.Name);
            });
        }

        /// <summary>
        /// Name is the only property that matters here because it is the sort key, so a rename can
        /// reorder the parent's Children.
        /// </summary>
        void MonitorChildren(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Name")
            {
                OnPropertyChanged("Children");
            }
        }
        
        /// <summary>
        /// Returns the live list, so callers can change this node's subcategories without raising
        /// any notification.
        /// </summary>
        public List<RepositoryItemViewModel> Categories
        {
            get
            {
                return _categories;
            }
            
        }
        /// <summary>
        /// Re-sorts both lists in place on every read, then returns a new snapshot with leaf items
        /// first and subcategories after them. Changes made to the lists after the read do not
        /// appear in the snapshot.
        /// </summary>
        public ReadOnlyCollection<RepositoryItemViewModel> Children
        {
            get
            {
                _items.Sort(delegate(RepositoryItemViewModel x, RepositoryItemViewModel y)
                {
                    return string.Compare(x.Name, y.Name);
                });
                _categories.Sort(delegate(RepositoryItemViewModel x, RepositoryItemViewModel y)
                {
                    return string.Compare(x.Name, y.Name);
                });
                List<RepositoryItemViewModel> children = new List<RepositoryItemViewModel>();
                children.AddRange(_items);
                children.AddRange(_categories);
                return new ReadOnlyCollection<RepositoryItemViewModel>(children);
            }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    OnPropertyChanged("IsSelected");
                }
            }
        }

        public bool IsExpanded
        {
            get { return _isExpanded; }
            set
            {
                if (_isExpanded != value)
                {
                    _isExpanded = value;
                    OnPropertyChanged("IsExpanded");
                }
            }
        }

        public string Name
        {
            get { return _name; }
            // Assignments to an execution plan are silently ignored, and an unchanged value raises
            // no event.
            set
            {
                if (_type == ItemType.ExecutionPlan)
                {
                    return;
                }
                if (_name != value)
                {
                    _name = value;
                    OnPropertyChanged("Name");
                }
            }
        }

        public RepositoryItemViewModel Parent
        {
            get { return _parent; }
        }

        public ItemType Type { get { return _type; } }
        /// <summary>
        /// Prepends each ancestor's name while walking up to the root. Example: for an item under
        /// "Pricing" under "Rules", the first step gives "Pricing" and the second gives
        /// "Rules\Pricing"; an item with no parent gets "".
        /// </summary>
        public string GetCategory()
        {
            string categoryName = "";
            RepositoryItemViewModel parent;
            for (parent = _parent; parent != null; parent = parent.Parent)
            {
                categoryName = System.IO.Path.Combine(parent.Name, categoryName);
            }
            return categoryName;
        }

        public Enigma.RulesEngine.RepositoryItemType GetRepositoryItemType()
        {
            switch (_type)
            {
                case ItemType.ExecutionPlan:
                    return Enigma.RulesEngine.RepositoryItemType.ExecutionPlan;
                case ItemType.ReferenceAssembly:
                    return Enigma.RulesEngine.RepositoryItemType.ReferenceAssembly;
                case ItemType.Rule:
                    return Enigma.RulesEngine.RepositoryItemType.Rule;
                case ItemType.RuleTemplate:
                    return Enigma.RulesEngine.RepositoryItemType.RuleTemplate;
                // Category nodes have no repository type, so calling this on a folder throws.
                default:
                    throw new InvalidOperationException("Unable to get the RepositoryItemType");
            }
        }

        /// <summary>
        /// Looks for the target among direct children first, choosing the list by the target's
        /// type, and returns as soon as it is removed. Otherwise it recurses into each subcategory
        /// and returns true on the first success.
        /// </summary>
        public bool RemoveItem(RepositoryItemViewModel item)
        {
            if (item.Type == ItemType.Category)
            {
                foreach (RepositoryItemViewModel child in _categories)
                {
                    if (child.Equals(item))
                    {
                        _categories.Remove(item);
                        OnPropertyChanged("Children");
                        return true;
                    }
                }
            }
            else
            {
                foreach (RepositoryItemViewModel child in _items)
                {
                    if (child.Equals(item))
                    {
                        _items.Remove(item);
                        OnPropertyChanged("Children");
                        return true;
                    }
                }
            }
           
            foreach (RepositoryItemViewModel child in _categories)
            {
                if (child.RemoveItem(item))
                {
                    // Prunes a subcategory that the removal left with no leaves or subcategories.
                    // The node that held the item is pruned by its parent, not by itself, so a
                    // node removed from directly is never pruned.
                    if (child.Children.Count == 0)
                    {
                        _categories.Remove(child);
                        OnPropertyChanged("Children");
                    }
                    return true;
                }
            }
            return false;
        }

        public RepositoryItemViewModel AddItem(Enigma.RulesEngine.RepositoryItem item)
        {
            // The new view model gets this node as its parent, so its GetCategory reflects this
            // node's place in the tree.
            return AddItem(new RepositoryItemViewModel(item, this));
        }

        /// <summary>
        /// Adds the node as a leaf even if it is a category, and does not change its Parent, so it
        /// keeps whatever parent it was built with.
        /// </summary>
        public RepositoryItemViewModel AddItem(RepositoryItemViewModel item)
        {
            _items.Add(item);
            _items.Sort(delegate(RepositoryItemViewModel x, RepositoryItemViewModel y)
            {
                return string.Compare(x.Name, y.Name);
            });
            item.PropertyChanged += new PropertyChangedEventHandler(MonitorChildren);
            OnPropertyChanged("Children");
            return item;
        }

        bool _isSelected;
        bool _isExpanded;
        /// <summary>
        /// Leaf nodes (rules, templates, assemblies, plans) directly under this category.
        /// </summary>
        readonly List<RepositoryItemViewModel> _items = new List<RepositoryItemViewModel>();
        /// <summary>
        /// Nested category nodes, kept separate so that RemoveItem can recurse through them only.
        /// </summary>
        readonly List<RepositoryItemViewModel> _categories = new List<RepositoryItemViewModel>();
        string _name;
        RepositoryItemViewModel _parent;
        ItemType _type;
        #region INotifyPropertyChanged Members
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged with this node as sender; nothing happens when there are no
        /// subscribers.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion
    }
}
