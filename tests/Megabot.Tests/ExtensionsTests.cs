/*
 * Each test loads the MegabotLauncher.dll built for one part into its own collectible load
 * context, which resolves the part's dependencies from that build, and then reaches ZipEx and
 * AppConfigs by reflection through their full type names. The zip test builds a small folder tree
 * in a fresh temporary folder, zips it two ways, unzips both archives and reads the files back.
 * The temporary folder is deleted even when an assertion fails.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.Loader;
using Xunit;

namespace Megabot.Tests
{
    /// <summary>
    /// Each part's ZipEx and AppConfigs, loaded from the part's build beside its own dependencies.
    /// </summary>
    public class ExtensionsTests
    {
        [Theory]
        [InlineData("001")]
        [InlineData("002")]
        public void ZipExZipsAFolderAndFilesAndUnzips(string part)
        {
            Type zip = Load(part).GetType("Megabot.Launcher.Extensions.ZipEx");
            string folder = Directory.CreateTempSubdirectory("megabot-zip-").FullName;
            try
            {
                Directory.CreateDirectory(Path.Combine(folder, "in", "sub"));
                File.WriteAllText(Path.Combine(folder, "in", "a.txt"), "alpha");
                File.WriteAllText(Path.Combine(folder, "in", "sub", "b.txt"), "beta");
                // The two Zip overloads are told apart by their parameter types, and false fills
                // the bool parameter.
                zip.GetMethod("Zip", new[] { typeof(string), typeof(string), typeof(CompressionLevel), typeof(bool) })
                    .Invoke(null, new object[] { Path.Combine(folder, "in"), Path.Combine(folder, "folder.zip"), CompressionLevel.Fastest, false });
                zip.GetMethod("Zip", new[] { typeof(string[]), typeof(string) })
                    .Invoke(null, new object[] { new[] { Path.Combine(folder, "in", "a.txt"), Path.Combine(folder, "in", "sub", "b.txt") }, Path.Combine(folder, "files.zip") });
                MethodInfo unzip = zip.GetMethod("Unzip");
                unzip.Invoke(null, new object[] { Path.Combine(folder, "folder.zip"), Path.Combine(folder, "out1") });
                unzip.Invoke(null, new object[] { Path.Combine(folder, "files.zip"), Path.Combine(folder, "out2") });
                // The folder archive keeps the sub folder in its entries, while the archive of
                // listed files holds both files at its top level.
                Assert.Equal("beta", File.ReadAllText(Path.Combine(folder, "out1", "sub", "b.txt")));
                Assert.Equal("alpha", File.ReadAllText(Path.Combine(folder, "out2", "a.txt")));
                Assert.Equal("beta", File.ReadAllText(Path.Combine(folder, "out2", "b.txt")));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Theory]
        [InlineData("001", "| PrintMessages       | True  |")]
        [InlineData("002", "  PrintDirectMessages   True   ")]
        public void AppConfigsPrintsItsSettingsAsATable(string part, string row)
        {
            object configs = Activator.CreateInstance(Load(part).GetType("Megabot.Launcher.AppConfigs"));
            string table = configs.ToString();
            Assert.Contains(row, table);
            // The table must not list a member named Instance.
            Assert.DoesNotContain("Instance", table);
        }

        private static Assembly Load(string part)
        {
            string path = Running.Build(part + "_MegabotLauncher", "MegabotLauncher.dll");
            return new PartContext(path).LoadFromAssemblyPath(path);
        }

        private class PartContext : AssemblyLoadContext
        {
            private readonly AssemblyDependencyResolver resolver;

            /// <summary>
            /// Each load gets a new collectible context, which lets both parts' MegabotLauncher
            /// assemblies, which share a name, load in one test run.
            /// </summary>
            public PartContext(string path) : base(true)
            {
                // The resolver reads the dependency list written beside the given dll.
                resolver = new AssemblyDependencyResolver(path);
            }

            protected override Assembly Load(AssemblyName name)
            {
                string path = resolver.ResolveAssemblyToPath(name);
                // Returning null leaves the name to the default load context, as happens for
                // framework assemblies.
                return path == null ? null : LoadFromAssemblyPath(path);
            }
        }
    }
}
