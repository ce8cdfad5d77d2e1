/*
 * Starts a Windows Forms launcher that can load Newtonsoft.Json and MegaApiClient from resources
 * embedded in its own assembly. Main registers the resolver before calling Start, and Start is
 * kept from being inlined so the JIT does not need those assemblies until the handler exists.
 * Start then runs a dependency self-check, shows a boot-screen preview, or runs the launcher
 * context.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Windows.Forms;
using CG.Web.MegaApiClient;
using Newtonsoft.Json;

namespace BelvaVik
{
    internal static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            AppDomain.CurrentDomain.AssemblyResolve += ResolveBundledAssembly;
            Start(args);
        }

        static Assembly ResolveBundledAssembly(object sender, ResolveEventArgs args)
        {
            string name = new AssemblyName(args.Name).Name;

            // Other names return null, so the runtime's usual load failure for them still applies.
            if (name != "Newtonsoft.Json" && name != "MegaApiClient")
            {
                return null;
            }

            // Expects resources named like "BelvaVik.Dependencies.MegaApiClient.dll".
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("BelvaVik.Dependencies." + name + ".dll"))
            {
                if (stream == null)
                {
                    return null;
                }

                using (MemoryStream memory = new MemoryStream())
                {
                    // Assembly.Load takes a byte array, so the resource stream is first copied
                    // into memory.
                    stream.CopyTo(memory);
                    return Assembly.Load(memory.ToArray());
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Start(string[] args)
        {
            if (args.Length == 1 && args[0] == "--check-dependencies")
            {
                var probe = new { ready = true };

                // Uses both bundled assemblies. A resolve failure surfaces as an exception here,
                // and an unexpected result throws.
                if (JsonConvert.SerializeObject(probe) != "{\"ready\":true}" ||
                    typeof(MegaApiClient).Assembly.GetName().Name != "MegaApiClient")
                {
                    throw new InvalidOperationException("Launcher dependency check failed.");
                }

                return;
            }

            // Sets TLS 1.2 as the only protocol for later ServicePointManager-based connections.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            if (args.Length == 1 && args[0] == "--preview-boot")
            {
                Application.Run(new BootScreen(null, Screen.PrimaryScreen, true));
                return;
            }

            // Blocks in the message loop until the context ends it.
            Application.Run(new LauncherStartupContext());
        }
    }
}
