using System;
using System.IO;

using System.Xml;

using System.Xaml;
using System.Activities;
using System.Activities.XamlIntegration;

using System.Collections.Generic;
using System.Reflection;

namespace Enigma.RulesEngine
{
    /// <summary>
    /// Holds parsed rule documents and combines them with the repository's execution plan on each
    /// run.
    /// </summary>
    public class RuleSet
    {
        #region Private Properties
        /// <summary>
        /// Rules are kept in load order and each LoadRules call appends, so loading twice adds
        /// duplicates.
        /// </summary>
        List<XmlDocument> _rules = new List<XmlDocument>();
        private bool _initialized;

        #endregion

        #region Public Methods
        /// <summary>
        /// Create a RuleSet object without providing a Repository.  Calls to Execute will fail unless either
        /// Repository is set or LoadRules is called followed by calls to Execute.
        /// </summary>
        public RuleSet()
        {
        }

        /// <summary>
        /// Create a RuleSet object and set the Repository property
        /// </summary>
        /// <param name="repository">The repository from which to gather rules</param>
        public RuleSet(IRuleRepository repository)
        {
            Repository = repository;
        }

        internal XmlDocument GetCombinedXaml()
        {
            if (!_initialized)
            {
                throw new InvalidOperationException("The RuleSet object must first be loaded with a list of rules.");
            }

            // The plan is fetched from the repository on every call, so plan changes take effect
            // without reloading rules.
            return TemplateProcessor.Process(_rules, GetExecutionPlanContents());
        }

        /// <summary>
        /// Execute assembled rules.  An Execution Plan (a set of instructions specifying the order in which
        /// rules are executed and the objects passed to them) will be retrieved from the Repository and used
        /// to determine which of the assebled rules will be executed and with which arguments.
        /// </summary>
        /// <param name="inputArguments">The parameters to be passed to the Execution Plan</param>
        /// <returns>The output object(s) from executing the Executed Plan</returns>
        public IDictionary<string, object> Execute(IDictionary<string, object> inputArguments)
        {
            if (!_initialized)
            {
                throw new InvalidOperationException("The RuleSet object must first be loaded with a list of rules.");
            }

            // Rules are merged into the plan again for every execution; nothing is cached between
            // runs.
            XmlDocument rules = TemplateProcessor.Process(_rules, GetExecutionPlanContents());

            Activity wf;
            IDictionary<string, object> result;

            using (MemoryStream stream = new MemoryStream())
            {
                rules.Save(stream);
                // The stream must be rewound after saving, or the XAML reader starts at the end
                // and finds nothing.
                stream.Seek(0, SeekOrigin.Begin);

                XamlReader xr = new XamlXmlReader(stream);

                wf = ActivityXamlServices.Load(xr);

                // Runs synchronously; the returned dictionary holds the workflow's out arguments
                // by name.
                result = WorkflowInvoker.Invoke(wf, inputArguments);
            }
            return result;
        }

        public IDictionary<string, object> Execute(object inputArguments)
        {
            IDictionary<string, object> inputs = new Dictionary<string, object>();

            // Every readable public property becomes an input argument named after the property,
            // e.g. new { Amount = 5 } gives "Amount" = 5.
            foreach (PropertyInfo property in inputArguments.GetType().GetProperties())
            {
                if (property.CanRead)
                {
                    inputs.Add(property.Name, property.GetValue(inputArguments, null));
                }
            }
            return Execute(inputs);
        }

        public TResult Execute<TResult>(object inputArguments)
            where TResult : new()
        {
            IDictionary<string, object> inputs = new Dictionary<string, object>();

            foreach (PropertyInfo property in inputArguments.GetType().GetProperties())
            {
                if (property.CanRead)
                {
                    inputs.Add(property.Name, property.GetValue(inputArguments, null));
                }
            }
            return Execute<TResult>(inputs);
        }

        public TResult Execute<TResult>(IDictionary<string, object> inputArguments)
            where TResult : new()
        {
            IDictionary<string, object> outputs = Execute(inputArguments);

            // For value types default is used; for reference types a new instance is created
            // through the new() constraint. It is held boxed, so a struct's properties are set on
            // the copy that is returned.
            object result = default(TResult) != null ? default(TResult) : Activator.CreateInstance<TResult>();
            foreach (KeyValuePair<string, object> kvp in outputs)
            {
                // Each output is assigned to the property of the same name; an output with no
                // matching property throws.
                result.GetType().InvokeMember(kvp.Key, BindingFlags.SetProperty, null, result, new object[] { kvp.Value });
            }

            return (TResult)result;
        }

        public TResult Execute<TResult, TArguments>(TArguments input)
            where TResult : new()
            where TArguments : class
        {
            IDictionary<string, object> inputs = new Dictionary<string, object>();
            foreach (PropertyInfo property in input.GetType().GetProperties())
            {
                if (property.CanRead)
                {
                    inputs.Add(property.Name, property.GetValue(input, null));
                }
            }
            return Execute<TResult>(inputs);
        }

        /// <summary>
        /// Behaving similarly to filter files on a programs classpath, this property specifies a method that
        /// is used to access and store rules.
        /// </summary>
        public IRuleRepository Repository { get; set; }

        /// <summary>
        /// Loads every rule in the repository, including all categories.
        /// </summary>
        public void LoadRules()
        {
            if (this.Repository == null)
            {
                throw new InvalidOperationException("The RuleSet.Repository property must bet set before calling LoadRules.");
            }

            IEnumerable<RepositoryItem> items = Repository.ListRules();

            LoadRules(items);
        }

        public void LoadRules(string category)
        {
            if (this.Repository == null)
            {
                throw new InvalidOperationException("The RuleSet.Repository property must bet set before calling LoadRules.");
            }

            IEnumerable<RepositoryItem> items = Repository.ListRules(category);

            LoadRules(items);
        }

        public void LoadRules(string category, bool includeSubcategories)
        {
            if (this.Repository == null)
            {
                throw new InvalidOperationException("The RuleSet.Repository property must bet set before calling LoadRules.");
            }

            IEnumerable<RepositoryItem> items = Repository.ListRules(category, includeSubcategories);

            LoadRules(items);
        }


        #endregion

        #region Private Methods
        /// <summary>
        /// Parse the contents of a rule and add it to the loaded rules
        /// </summary>
        private void LoadRule(byte[] rule)
        {
            XmlDocument d = new XmlDocument();
            // Leaves external entities and DTDs unresolved while parsing rule XML.
            d.XmlResolver = null;
            using (MemoryStream stream = new MemoryStream(rule))
            {
                d.Load(stream);
            }
            _rules.Add(d);
        }

        private void LoadRules(IEnumerable<RepositoryItem> rules)
        {
            List<RepositoryItem> items = new List<RepositoryItem>(rules);

            // All rule contents are fetched in one repository call before any are parsed.
            Byte[][] results = Repository.GetContents(items.ToArray());

            foreach (Byte[] contents in results)
            {
                LoadRule(contents);
            }

            // Set only after every rule parsed; a failed parse leaves earlier rules added but the
            // set not marked loaded.
            _initialized = true;
        }

        private Byte[] GetExecutionPlanContents()
        {
            return Repository.GetContents(new RepositoryItem() { Type = RepositoryItemType.ExecutionPlan });
        }

        #endregion
    }
}
