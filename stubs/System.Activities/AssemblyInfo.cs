// Plain stand-in for the Workflow Foundation 4 runtime (System.Activities), which Mono lacks.
// Mono's System.Xaml finds generic types only through a clr-namespace, so the activities XAML
// namespace is mapped onto the one CLR namespace that holds every type XAML can see.
using System.Windows.Markup;

[assembly: XmlnsCompatibleWith("http://schemas.microsoft.com/netfx/2009/xaml/activities", "clr-namespace:System.Activities;assembly=System.Activities")]
