// Replacement for Squirrel.Windows, which no registry here serves: it holds only the members the
// launcher calls, and does their work plainly. A feed is a folder or an address that holds a
// RELEASES file (lines "SHA1 filename size", filename "<id>-<version>-full.nupkg") and the
// packages it names. The app's root is LocalApplicationData/<packageId>.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Squirrel
{
    public static class SquirrelAwareApp
    {
        /// <summary>
        /// The installer starts the app with "--squirrel-install version" or "--squirrel-updated
        /// version" only to run its hook: the handler runs and the process ends. Otherwise this
        /// returns and the app starts as usual.
        /// </summary>
        public static void HandleEvents(Action<Version> onInitialInstall, Action<Version> onAppUpdate)
        {
            string[] args = Environment.GetCommandLineArgs();
            if (args.Length < 3)
            {
                return;
            }
            Action<Version> handler = "--squirrel-install" == args[1] ? onInitialInstall
                : "--squirrel-updated" == args[1] ? onAppUpdate : null;
            if (null != handler)
            {
                handler(new Version(args[2]));
                Environment.Exit(0);
            }
        }
    }

    public class ReleaseEntry
    {
        public string SHA1 { get; private set; }
        public string Filename { get; private set; }
        public Version Version { get; private set; }
        private string line;

        public static List<ReleaseEntry> ParseReleaseFile(string text)
        {
            return text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Trim().Split(' '))
                .Where(parts => 3 == parts.Length)
                .Select(parts => new ReleaseEntry
                {
                    SHA1 = parts[0],
                    Filename = parts[1],
                    Version = new Version(Regex.Match(parts[1], @"-([\d.]+)-full\.nupkg$").Groups[1].Value),
                    line = string.Join(" ", parts)
                })
                .ToList();
        }

        public override string ToString()
        {
            return line;
        }
    }

    public class UpdateInfo
    {
        public List<ReleaseEntry> ReleasesToApply { get; internal set; }
    }

    public class UpdateManager : IDisposable
    {
        private readonly string source;
        private readonly string root;
        private readonly string packages;
        private readonly string recorded;

        public UpdateManager(string urlOrPath, string packageId)
        {
            source = urlOrPath.TrimEnd('/', '\\') + "/";
            root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), packageId);
            packages = Path.Combine(root, "packages");
            recorded = Path.Combine(packages, "RELEASES");
        }

        /// <summary>
        /// The feed's releases newer than every release recorded in packages/RELEASES.
        /// </summary>
        public Task<UpdateInfo> CheckForUpdate()
        {
            return Task.Run(() =>
            {
                Version current = ReleaseEntry.ParseReleaseFile(File.Exists(recorded) ? File.ReadAllText(recorded) : string.Empty)
                    .Select(x => x.Version).DefaultIfEmpty(new Version(0, 0)).Max();
                List<ReleaseEntry> feed = ReleaseEntry.ParseReleaseFile(Encoding.UTF8.GetString(Fetch("RELEASES")));
                return new UpdateInfo { ReleasesToApply = feed.Where(x => x.Version > current).ToList() };
            });
        }

        /// <summary>
        /// Copies each package into packages/; throws when its SHA1 differs from the entry's.
        /// </summary>
        public Task DownloadReleases(IEnumerable<ReleaseEntry> releases)
        {
            return Task.Run(() =>
            {
                Directory.CreateDirectory(packages);
                foreach (ReleaseEntry entry in releases)
                {
                    byte[] data = Fetch(entry.Filename);
                    string sha1 = BitConverter.ToString(SHA1.Create().ComputeHash(data)).Replace("-", "");
                    if (!string.Equals(sha1, entry.SHA1, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException(entry.Filename + ": SHA1 " + sha1 + " differs from " + entry.SHA1);
                    }
                    File.WriteAllBytes(Path.Combine(packages, entry.Filename), data);
                }
            });
        }

        /// <summary>
        /// Unpacks the newest package's files under lib/&lt;framework&gt;/ into app-&lt;version&gt;/
        /// and records the entries in packages/RELEASES.
        /// </summary>
        public Task ApplyReleases(UpdateInfo updateInfo)
        {
            return Task.Run(() =>
            {
                ReleaseEntry newest = updateInfo.ReleasesToApply.OrderBy(x => x.Version).LastOrDefault();
                if (null == newest)
                {
                    return;
                }
                string target = Path.Combine(root, "app-" + newest.Version);
                using (ZipArchive zip = ZipFile.OpenRead(Path.Combine(packages, newest.Filename)))
                {
                    foreach (ZipArchiveEntry file in zip.Entries.Where(x => x.FullName.StartsWith("lib/") && x.Name.Length > 0))
                    {
                        string relative = file.FullName.Substring("lib/".Length);
                        string path = Path.Combine(target, relative.Substring(relative.IndexOf('/') + 1));
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        file.ExtractToFile(path, true);
                    }
                }
                File.AppendAllLines(recorded, updateInfo.ReleasesToApply.Select(x => x.ToString()));
            });
        }

        /// <summary>
        /// Checks, downloads and applies in a row.
        /// </summary>
        public async Task UpdateApp()
        {
            UpdateInfo updateInfo = await CheckForUpdate();
            await DownloadReleases(updateInfo.ReleasesToApply);
            await ApplyReleases(updateInfo);
        }

        public void Dispose()
        {
        }

        private byte[] Fetch(string name)
        {
            using (WebClient client = new WebClient())
            {
                return client.DownloadData(new Uri(new Uri(source), name));
            }
        }
    }
}
