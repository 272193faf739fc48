/*
 * Builds a single workflow XAML document by inserting rule activities into a template. Process
 * loads each rule's XML as an activity and loads the template, which RuleSet supplies from the
 * execution plan, as an ActivityBuilder. It then searches the template's activity tree by
 * reflection for the first RulesContainer, appends the rules to it in list order, and serializes
 * the builder back into a new XmlDocument.
 */
using System;
using System.IO;
using System.Text;

using System.Xml;

using System.Activities;
using System.Activities.XamlIntegration;
using System.Activities.Statements;

using System.Xaml;

using Enigma.RulesEngine.Activities;
using System.Collections.Generic;
using System.Reflection;


namespace Enigma.RulesEngine
{
    class TemplateProcessor
    {
        public static XmlDocument Process(List<XmlDocument> rules, Byte[] templateContents)
        {
            XmlDocument template = new XmlDocument();
            // With no resolver, external DTDs and entities referenced by the template are not
            // fetched while loading.
            template.XmlResolver = null;
            using (MemoryStream stream = new MemoryStream(templateContents))
            {
                template.Load(stream);
            }

            return Process(rules, template);
        }

        public static XmlDocument Process(List<XmlDocument> rules, XmlDocument template)
        {
            // convert the passed in rules into an array of activities
            List<Activity> activities = new List<Activity>();
            foreach (XmlDocument rule in rules)
            {
                activities.Add(GetActivityFromXml(rule));
            }

            // read in the template
            ActivityBuilder templateActivityBuilder = GetActivityBuilderFromXml(template);

            // find the RulesContainer
            RulesContainer rc = FindRulesContainer(templateActivityBuilder.Implementation);

            // add the rules
            foreach (Activity activity in activities)
            {
                // The template must contain a RulesContainer; with none, rc is null at this point.
                rc.Activities.Add(activity);
            }

            // convert it back into XML and return it
            XmlDocument result = new XmlDocument();
            // Serialized through the builder writer so the template's arguments and class members
            // are written back with the combined activity tree.
            result.LoadXml(GetXamlFromActivityBuilder(templateActivityBuilder));

            return result;
        }
        #region Private Methods

        /// <summary>
        /// The document is turned into text for XamlXmlReader, and CreateBuilderReader makes XAML
        /// with a class declaration load as an ActivityBuilder; the as cast gives null when the
        /// root is not one.
        /// </summary>
        private static ActivityBuilder GetActivityBuilderFromXml(XmlDocument xml)
        {
            string xamlRule;

            using (StringWriter sw = new StringWriter())
            {
                using (XmlTextWriter xmlTextWriter = new XmlTextWriter(sw))
                {
                    xml.WriteTo(xmlTextWriter);
                    xamlRule = sw.ToString();
                }
            }

            XamlXmlReader xamlReader = new XamlXmlReader(new StringReader(xamlRule));

            return XamlServices.Load(ActivityXamlServices.CreateBuilderReader(xamlReader)) as ActivityBuilder;
        }

        private static Activity GetActivityFromXml(XmlDocument xml)
        {            
            // Only the rule's body activity is returned, so the arguments declared on the rule
            // itself are not carried into the container.
            return GetActivityBuilderFromXml(xml).Implementation;
        }

        private static string GetXamlFromActivityBuilder(ActivityBuilder builder)
        {
            StringBuilder sb = new StringBuilder();
            StringWriter textWriter = new StringWriter(sb);

            XamlSchemaContext context = new XamlSchemaContext();
            XamlXmlWriter xw = new XamlXmlWriter(textWriter, context);

            // Converts the ActivityBuilder back into the class and members form it was read from.
            XamlWriter xamlWriter = ActivityXamlServices.CreateBuilderWriter(xw);

            XamlServices.Save(xamlWriter, builder);
            return sb.ToString();
        }

        /// <summary>
        /// Depth-first search over public properties that returns the first match; the exact type
        /// check means subclasses of RulesContainer are not matched.
        /// </summary>
        private static RulesContainer FindRulesContainer(object activity)
        {
            // an unset activity contains nothing
            if (activity == null) return null;

            // if this activity is a RulesContainer, just return it
            if (activity.GetType() == typeof(RulesContainer)) return (RulesContainer)activity;


            // loop through each property
            PropertyInfo[] properties = activity.GetType().GetProperties();
            foreach (PropertyInfo pi in properties)
            {
                // if the property is an Activity, search that property
                if (pi.PropertyType == typeof(Activity) || pi.PropertyType.IsSubclassOf(typeof(ActivityDelegate)))
                {
                    RulesContainer item = FindRulesContainer(pi.GetValue(activity, null));
                    if (item != null)
                    {
                        return item;
                    }
                    else
                    {
                        continue;
                    }
                }

                // if the property is an IEnumerable<Activity> search each of those
                Type[] interfaces = pi.PropertyType.GetInterfaces();
                foreach (Type itf in interfaces)
                {
                    // Matches collections whose element type is exactly Activity, such as the
                    // child list of a Sequence; a null collection would fail in the foreach.
                    if (itf.IsGenericType && itf.Name.StartsWith("IEnumerable") && (itf.GetGenericArguments()[0] == typeof(Activity)))
                    {
                        foreach (Activity item in (IEnumerable<Activity>)pi.GetValue(activity, null))
                        {
                            RulesContainer rc = FindRulesContainer(item);
                            if (rc != null)
                            {
                                return rc;
                            }
                        }
                    }
                }
            }

            // if none of the above return nothing
            return null;
        }
        #endregion
    }
}
