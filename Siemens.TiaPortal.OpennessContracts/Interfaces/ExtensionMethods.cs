namespace Siemens.TiaPortal.OpennessContracts.Interfaces
{
    using System;
    using System.IO;
    using System.Reflection;

    public static class ExtensionMethods
    {
        /// <summary>
        /// AssemblyResolve handler that redirects Siemens.Engineering to the assembly at
        /// PortalInfo.LibraryFilePath. It returns null for every other name, so other handlers or
        /// the default probing keep working.
        /// </summary>
        public static Assembly AssemblyResolveEventHandler(this IGlobal global, object sender, ResolveEventArgs args)
        {
            if (global == null)
            {
                throw new ArgumentNullException(nameof(global));
            }
            if (sender == null)
            {
                throw new ArgumentNullException(nameof(sender));
            }
            if (args == null)
            {
                throw new ArgumentNullException(nameof(args));
            }

            AssemblyName argsName    = new AssemblyName(args.Name);
            byte[]       argsKey     = argsName.GetPublicKeyToken();
            // A null token, as for an unsigned request, becomes an empty string so that the
            // comparison below still works.
            string       argsKeyText = argsKey == null ? string.Empty : BitConverter.ToString(argsKey);

            if (!argsName.Name.Equals("Siemens.Engineering", StringComparison.OrdinalIgnoreCase))
            {
                // We only want to intercept the resolving of the Siemens.Engineering assemblies that are not already loaded.
                return null;
            }

            // Without PortalInfo there is no library path to load from.
            if (global.PortalInfo == null)
            {
                throw new InvalidOperationException();
            }

            // Reads the name, culture and token from the file without loading it.
            AssemblyName portalCommander = AssemblyName.GetAssemblyName(global.PortalInfo.LibraryFilePath);
            byte[]       portalInfoKey   = portalCommander.GetPublicKeyToken();
            string       portalInfoText  = portalInfoKey == null ? string.Empty : BitConverter.ToString(portalInfoKey);

            // Make sure the Siemens.Engineering assemblies are loaded from the same directory where the used PortalCommander implementation is.
            // A request that names no culture accepts the culture of the file.
            if (argsName.Name.Equals(portalCommander.Name, StringComparison.OrdinalIgnoreCase) && (argsName.CultureInfo == null || argsName.CultureInfo.Equals(portalCommander.CultureInfo)) && argsKeyText.Equals(portalInfoText, StringComparison.OrdinalIgnoreCase))
            {
                return Assembly.Load(portalCommander);
            }

            // Otherwise the assembly cannot be loaded.
            throw new FileLoadException(null, global.PortalInfo.LibraryFilePath);
        }
    }
}
