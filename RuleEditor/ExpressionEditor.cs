/*
 * Builds a Visual Basic expression editor service for the workflow designer by loading Visual
 * Studio 2010 editor assemblies at runtime. On the first successful call, BuildEditorService
 * checks that a VS or VS SDK environment variable is set or that the needed DLLs sit in the
 * working directory. It then loads the native msvbide libraries and composes a MEF catalog from
 * the shell, editor, undo and add-in view assemblies. The editor type receives a hostable VB
 * compiler built on that container. While the catalog is composed, a temporary AssemblyResolve
 * handler probes extra folders. Every call then creates a new ExpressionEditorService through
 * Type.GetType, using resolvers that load the workflow add-in DLL.
 */
using System;
using System.Activities.Presentation.View;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace RuleEditor
{
    public class ExpressionEditor
    {
        /// <summary>
        /// Set only after the whole setup below completes. If an exception escapes first, the flag
        /// stays false and the next call runs the setup again.
        /// </summary>
        private static bool _serviceInitialized = false;

        /// <summary>
        /// Win32 LoadLibrary. Here only a zero handle is checked; the last error code is not read.
        /// </summary>
        [DllImport("kernel32", SetLastError = true)]
        static extern IntPtr LoadLibrary(string lpFileName);

        public static IExpressionEditorService BuildEditorService()
        {
            if (!_serviceInitialized)
            {
                var vs100Path = Environment.GetEnvironmentVariable("VS100COMNTOOLS");
                var vssdk = Environment.GetEnvironmentVariable("VSSDK100Install");
                // Null is returned only when both variables are empty and a local file is missing;
                // callers must handle a null service. If either variable is set, setup continues
                // even when files are missing, and a load below may throw.
                if (String.IsNullOrEmpty(vs100Path) && String.IsNullOrEmpty(vssdk) && !LibrariesCopiedLocal())
                {
                    return null;
                }
                
                // Native libraries are loaded first, so they are already in the process when the
                // VB editor assembly loads on the next line.
                ReferenceComDlls();

                var vbEditor = Assembly.Load("Microsoft.VisualBasic.Editor, Version=10.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a");
                // throwOnError is true, so a missing type raises TypeLoadException instead of
                // returning null.
                var compilerType = vbEditor.GetType("Microsoft.VisualBasic.Editor.ExpressionEditor.HostableVBCompiler", true, false);
                var editorType = vbEditor.GetType("Microsoft.VisualBasic.Editor.HostableEditor", true, false);

                var catalog = new AggregateCatalog();
                
                // The handler is attached only while the catalog is built and is detached in the
                // finally block, so later assembly resolution elsewhere is unaffected.
                AppDomain.CurrentDomain.AssemblyResolve += CurrentDomainOnAssemblyResolve;

                var workflowAddinDLLPath = Environment.GetEnvironmentVariable("VS100COMNTOOLS");
                var workflowAddinDLL = "";
                if (!String.IsNullOrEmpty(workflowAddinDLLPath))
                {
                    // Text replacement moves from the tools folder to its sibling IDE folder:
                    // C:\VS\Common7\Tools\ becomes C:\VS\Common7\IDE\, giving
                    // C:\VS\Common7\IDE\AddinViews\Microsoft.VisualStudio.Activities.AddinView.dll.
                    // The concatenation needs the variable to end in a backslash.
                    workflowAddinDLLPath = workflowAddinDLLPath.Replace("Tools\\", "IDE\\");
                    workflowAddinDLL = workflowAddinDLLPath + "AddinViews\\Microsoft.VisualStudio.Activities.AddinView.dll";
                }
                else
                {
                    // Without the variable, the add-in view is loaded relative to the process
                    // working directory.
                    workflowAddinDLL = "Microsoft.VisualStudio.Activities.AddinView.dll";
                }

                try
                {
                    var shellAssembly = Assembly.Load("Microsoft.VisualStudio.Shell.10.0, Version=10.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a");
                    catalog.Catalogs.Add(new AssemblyCatalog(shellAssembly));

                    var vsEditorAssembly = Assembly.Load("Microsoft.VisualStudio.Platform.VSEditor, Version=10.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a");
                    // Only referenced assemblies whose full name starts with "Microsoft." are
                    // loaded, and each becomes its own catalog, so its MEF parts join the
                    // container.
                    var referencedAssemblies = vsEditorAssembly.GetReferencedAssemblies().Where(ra => ra.FullName.StartsWith("Microsoft.")).ToList();
                    foreach (var referencedAssembly in referencedAssemblies)
                    {
                        catalog.Catalogs.Add(new AssemblyCatalog(Assembly.Load(referencedAssembly.FullName)));
                    }

                    catalog.Catalogs.Add(new AssemblyCatalog(vsEditorAssembly));

                    // Loaded by name and public key token without a version, so the loader's
                    // normal probing decides which copy is used.
                    var assembly = Assembly.Load("RuleEditor.IntellisenseUndo, PublicKeyToken=9f4dcf4cc19e1139");
                    catalog.Catalogs.Add(new AssemblyCatalog(assembly));

                    var addinView = Assembly.LoadFrom(workflowAddinDLL);
                    catalog.Catalogs.Add(new AssemblyCatalog(addinView));

                    catalog.Catalogs.Add(new AssemblyCatalog(vbEditor));

                    // Calls the static GetHostableVBCompiler property setter through its accessor
                    // method. The compiler is constructed with a CompositionContainer over the
                    // aggregate catalog, so every catalog must be added before this line.
                    editorType.GetMethod("set_GetHostableVBCompiler").Invoke(null, new object[] { Activator.CreateInstance(compilerType, new CompositionContainer(catalog)) });
                }
                finally
                {
                    AppDomain.CurrentDomain.AssemblyResolve -= CurrentDomainOnAssemblyResolve;
                }

                _serviceInitialized = true;
            }

            // With throwOnError true, a null from either resolver makes Type.GetType throw. A new
            // service instance is created on every call.
            var expressionService = Type.GetType("Microsoft.VisualStudio.Activities.AddIn.ExpressionEditorService", AssemblyResolver, TypeResolver, true, false);
            return (IExpressionEditorService) Activator.CreateInstance(expressionService);
        }

        /// <summary>
        /// Does nothing when VS100COMNTOOLS is unset. From the IDE folder it loads msvbide.dll and
        /// 1033\msvbideui.dll. A file that does not exist is skipped silently, while a file that
        /// exists but fails to load throws.
        /// </summary>
        private static void ReferenceComDlls()
        {
            var workflowAddinDLLPath = Environment.GetEnvironmentVariable("VS100COMNTOOLS");
            if (String.IsNullOrEmpty(workflowAddinDLLPath))
            {
                return;
            }
            workflowAddinDLLPath = workflowAddinDLLPath.Replace("Tools\\", "IDE\\");

            IntPtr asmMsvbide;
            var msvsbidePath = Path.Combine(workflowAddinDLLPath, "msvbide.dll");
            var msvsbideUIPath = Path.Combine(workflowAddinDLLPath, @"1033\msvbideui.dll");
            
            if (File.Exists(msvsbidePath))
            {
                asmMsvbide = LoadLibrary(msvsbidePath);

                if (asmMsvbide == IntPtr.Zero)
                {
                    throw new Exception("Error loading msvbide.dll!");
                }
            }
            if (File.Exists(msvsbideUIPath))
            {
                asmMsvbide = LoadLibrary(msvsbideUIPath);

                if (asmMsvbide == IntPtr.Zero)
                {
                    throw new Exception("Error loading msvbide.dll!");
                }
            }
            
        }

        /// <summary>
        /// Every path is relative, so all ten files must be in the current working directory. The
        /// method returns false at the first missing one.
        /// </summary>
        private static bool LibrariesCopiedLocal()
        {
            if (!File.Exists("msvbide.dll"))
            {
                return false;
            }
            if (!File.Exists("msvbideui.dll"))
            {
                return false;
            }
            if (!File.Exists("Microsoft.VisualStudio.CoreUtility.dll"))
            {
                return false;
            }
            if (!File.Exists("Microsoft.VisualStudio.Language.Intellisense.dll"))
            {
                return false;
            }
            if (!File.Exists("Microsoft.VisualStudio.Language.StandardClassification.dll"))
            {
                return false;
            }
            if (!File.Exists("Microsoft.VisualStudio.Platform.VSEditor.dll"))
            {
                return false;
            }
            if (!File.Exists("Microsoft.VisualStudio.Platform.VSEditor.Interop.dll"))
            {
                return false;
            }
            if (!File.Exists("Microsoft.VisualStudio.Text.Data.dll"))
            {
                return false;
            }
            if (!File.Exists("Microsoft.VisualStudio.Text.Internal.dll"))
            {
                return false;
            }
            if (!File.Exists("Microsoft.VisualStudio.Text.Logic.dll"))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Probes in order: the requesting assembly's folder, the VS SDK v4.0 assemblies folder,
        /// then IDE\PrivateAssemblies, IDE\PublicAssemblies and IDE under VS100COMNTOOLS. The first
        /// existing file wins; null lets the normal load failure proceed.
        /// </summary>
        private static Assembly CurrentDomainOnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            var componentName = args.Name;
            var commaIndex = args.Name.IndexOf(',');
            if (commaIndex > 0)
            {
                componentName = args.Name.Substring(0, commaIndex);
            }

            //first check if there are any assemblies local
            if (
                (args.RequestingAssembly != null) &&
                (File.Exists(Path.Combine(Path.GetDirectoryName(args.RequestingAssembly.Location),
                                                        componentName + ".dll")))
                )
            {
                    return Assembly.LoadFrom(Path.Combine(Path.GetDirectoryName(args.RequestingAssembly.Location),
                                                        componentName + ".dll"));
            }

            //let's hope it is in the vs integration directory
            string vssdk = Environment.GetEnvironmentVariable("VSSDK100Install");
            if (!String.IsNullOrEmpty(vssdk))
            {
                string assemblyPath = Path.Combine(vssdk, "VisualStudioIntegration\\Common\\Assemblies\\v4.0",
                                                   componentName + ".dll");
                if (File.Exists(assemblyPath))
                {
                    return Assembly.LoadFrom(assemblyPath);
                }

            }

            //or in the VS installation part of path
            string vs100Path = Environment.GetEnvironmentVariable("VS100COMNTOOLS");
            // "C:\VS\Common7\Tools\" + "..\IDE\PrivateAssemblies\X.dll" resolves to
            // Common7\IDE\PrivateAssemblies. If the variable is unset, the null concatenates as
            // empty and the path becomes relative to the working directory.
            string privateAssemblyPath = vs100Path + "..\\IDE\\PrivateAssemblies\\" + componentName + ".dll";
            if (File.Exists(privateAssemblyPath))
            {
                return Assembly.LoadFrom(privateAssemblyPath);
            }

            //or in the VS installation part of path
            vs100Path = Environment.GetEnvironmentVariable("VS100COMNTOOLS");
            string publicAssemblyPath = vs100Path + "..\\IDE\\PublicAssemblies\\" + componentName + ".dll";
            if (File.Exists(publicAssemblyPath))
            {
                return Assembly.LoadFrom(publicAssemblyPath);
            }

            //or in the VS installation part of path
            vs100Path = Environment.GetEnvironmentVariable("VS100COMNTOOLS");
            string ideAssemblyPath = vs100Path + "..\\IDE\\" + componentName + ".dll";
            if (File.Exists(ideAssemblyPath))
            {
                return Assembly.LoadFrom(ideAssemblyPath);
            }

            return null;
        }

        /// <summary>
        /// Resolves a type in a loaded assembly, even if it is in an add-in.
        ///
        /// Use with this assembly resolver when trying to resolve types in 
        /// DLLs that are not installed in the GAC but are loaded through add-ins.
        /// </summary>
        static Type TypeResolver(Assembly assembly, string typeName, bool ignoreCase)
        {
            // Only this type name is redirected to the add-in DLL, replacing any assembly the
            // resolver supplied.
            if (typeName == "Microsoft.VisualStudio.Activities.AddIn.ExpressionEditorService")
            {
                // Without VS100COMNTOOLS, the add-in is loaded from a path relative to the working
                // directory, as the add-in view is.
                var vs100Path = Environment.GetEnvironmentVariable("VS100COMNTOOLS");
                assembly = Assembly.LoadFrom(String.IsNullOrEmpty(vs100Path) ? "Microsoft.VisualStudio.Activities.Addin.dll" : Path.Combine(vs100Path.Replace("Tools\\", "IDE\\"), "Addins", "WorkflowDesigner",
                                                               "Microsoft.VisualStudio.Activities.Addin.dll"));
            }

            // assembly.GetType returns null for an unknown name. Without an assembly, the name is
            // looked up with Type.GetType in the usual way.
            if (assembly != null)
            {
                return assembly.GetType(typeName);
            }

            return Type.GetType(typeName);
        }

        /// <summary>
        /// Resolves an assembly by name, even if it is in an add-in.
        ///
        /// Use with this type resolver when trying to resolve assemblies that
        /// are not in the GAC but are loaded through add-ins.
        /// </summary>
        static Assembly AssemblyResolver(AssemblyName assemblyName)
        {
            // Any assembly whose simple name starts with this prefix is served from the same
            // add-in DLL that TypeResolver uses. All other names go through the normal
            // Assembly.Load.
            if (assemblyName.Name.StartsWith("Microsoft.VisualStudio.Activities.AddIn"))
            {
                var vs100Path = Environment.GetEnvironmentVariable("VS100COMNTOOLS");
                return Assembly.LoadFrom(String.IsNullOrEmpty(vs100Path) ? "Microsoft.VisualStudio.Activities.Addin.dll" : Path.Combine(vs100Path.Replace("Tools\\", "IDE\\"), "Addins", "WorkflowDesigner",
                                                               "Microsoft.VisualStudio.Activities.Addin.dll"));
            }
            else
            {
                return Assembly.Load(assemblyName);
            }
        }
    }
}
