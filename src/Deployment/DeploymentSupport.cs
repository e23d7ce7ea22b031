/*
 * Supports moving to a packaged install. LegacyDataBackup copies the old roaming and local data
 * into a backup folder. UpdateRegistrationPolicy registers the automatic-update feed.
 * NativeDeployment wraps a native library export that queries, stages, adds, provisions, removes
 * and verifies packages. Every native request goes through NativeDeployment.Call with an integer
 * operation code and string arguments; a non-zero result becomes a DeploymentFailure, and text
 * results are XML parsed by ReadXml. The backup refuses any path where the folder itself or an
 * ancestor is a reparse point, and it refuses linked files, so copies never follow links.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Xml;

namespace ZalreLia.Deployment
{
    internal static class LegacyDataBackup
    {
        /// <summary>
        /// A marker file holding "1" means an earlier run finished, so the method returns without
        /// copying; with no marker, an interrupted run copies again and overwrites files already
        /// there.
        /// </summary>
        public static void Create(string roaming, string local, string destination)
        {
            RejectReparseAncestors(destination);
            var marker = Path.Combine(destination, "complete");
            if (File.Exists(marker) && File.ReadAllText(marker) == "1")
                return;
            Directory.CreateDirectory(destination);
            CopyTree(roaming, Path.Combine(destination, "Roaming"), false);
            // Logs is left out only at the top of the local tree; deeper Logs folders are copied
            // because the recursion passes false.
            CopyTree(local, Path.Combine(destination, "Local"), true);
            // Written last, so the marker exists only after both copies have succeeded.
            File.WriteAllText(marker, "1");
        }
        internal static void RejectReparseAncestors(string path)
        {
            // Walks from the full path up to the root; folders that do not exist yet are skipped,
            // so a new destination under ordinary folders passes.
            for (var current = new DirectoryInfo(Path.GetFullPath(path)); current != null; current = current.Parent)
                if (current.Exists && (current.Attributes & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("リンク先を含む保存先には移行できません。");
        }
        /// <summary>
        /// Returns the total bytes under source, with the same link checks and Logs rule as
        /// CopyTree; a missing folder counts as 0, and checked makes an overflowing sum throw
        /// OverflowException instead of wrapping.
        /// </summary>
        public static long Size(string source, bool omitLogs)
        {
            if (!Directory.Exists(source)) return 0;
            RejectReparseAncestors(source);
            long result = 0;
            foreach (var file in Directory.GetFiles(source))
            {
                if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) throw new IOException("リンクされたファイルがあります。");
                result = checked(result + new FileInfo(file).Length);
            }
            foreach (var child in Directory.GetDirectories(source))
                if (!omitLogs || !string.Equals(Path.GetFileName(child), "Logs", StringComparison.OrdinalIgnoreCase))
                    result = checked(result + Size(child, false));
            return result;
        }
        static void CopyTree(string source, string destination, bool omitLogs)
        {
            if (!Directory.Exists(source)) return;
            RejectReparseAncestors(source);
            RejectReparseAncestors(destination);
            Directory.CreateDirectory(destination);
            foreach (var file in Directory.GetFiles(source))
            {
                // A linked source file aborts the copy, and an existing destination file that is a
                // link is never overwritten; otherwise File.Copy replaces existing files.
                if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) throw new IOException("リンクされたファイルがあるためバックアップを中止しました。");
                var destinationFile = Path.Combine(destination, Path.GetFileName(file));
                if (File.Exists(destinationFile) && (File.GetAttributes(destinationFile) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("バックアップ先にリンクがあります。");
                File.Copy(file, destinationFile, true);
            }
            foreach (var child in Directory.GetDirectories(source))
                if (!omitLogs || !string.Equals(Path.GetFileName(child), "Logs", StringComparison.OrdinalIgnoreCase))
                    CopyTree(child, Path.Combine(destination, Path.GetFileName(child)), false);
        }
    }

    internal static class UpdateRegistrationPolicy
    {
        public const string Feed = "https://fenverix.obnoza.example/stable/ElvaTix.appinstaller";
        public const int MinimumBuild = 22_000;
        public const uint HoursBetweenUpdateChecks = 0;
        public const string UnsupportedMessage = "安全な更新登録にはWindows 11以降が必要です。Windows 10では更新登録と旧MSI版の削除を保留します。";
        public const string Publisher = "CN=株式会社アイシン, O=株式会社アイシン, L=サンプル市, S=サンプル県, C=JP";
        static readonly object registrationLock = new object();
        static Task registrationWork;
        /// <summary>
        /// Callers share one task: a call made while registration is running waits on the same task
        /// instead of starting another, and only a completed or faulted task is replaced. The wait
        /// throws TimeoutException after 60 seconds, but the task keeps running.
        /// </summary>
        public static void Register()
        {
            Task work;
            lock (registrationLock)
            {
                if (registrationWork == null || registrationWork.IsCompleted)
                    registrationWork = Task.Run(() => Register(Environment.OSVersion.Version, ReadState, () => NativeDeployment.Call(9, "", "")));
                work = registrationWork;
            }
            WaitForRegistration(work, TimeSpan.FromSeconds(60));
        }
        internal static void WaitForRegistration(Task work, TimeSpan timeout)
        {
            // WhenAny itself does not throw here; an exception from work surfaces from the
            // GetResult below, once work is known to have finished.
            if ((object)Task.WhenAny(work, Task.Delay(timeout)).GetAwaiter().GetResult() != (object)work)
                throw new TimeoutException("更新設定の登録が時間内に完了しませんでした。旧MSI版の削除は保留します。");
            work.GetAwaiter().GetResult();
        }
        static State ReadState()
        {
            // Expects an Update element with Exists, Uri and Force attributes; Force is read only
            // when Exists is true, and a missing or malformed boolean makes bool.Parse throw.
            var doc = NativeDeployment.ReadXml(NativeDeployment.Call(8, "", "")).DocumentElement;
            if (doc.Name != "Update") throw new InvalidDataException("Invalid update response");
            var exists = bool.Parse(doc.GetAttribute("Exists"));
            return new State { Exists = exists, Uri = doc.GetAttribute("Uri"), Force = exists && bool.Parse(doc.GetAttribute("Force")) };
        }
        /// <summary>
        /// An unsupported OS throws first. If no entry exists, the method returns without writing.
        /// An existing entry with a Uri is left alone, unless it is this feed with Force set, which
        /// throws. Only an existing entry with no Uri is written, then read back and required to be
        /// this feed without Force.
        /// </summary>
        internal static void Register(Version os, Func<State> read, Action write)
        {
            if (!IsSupported(os)) throw new PlatformNotSupportedException(UnsupportedMessage);
            var state = read();
            if (!state.Exists) return;
            if (!string.IsNullOrEmpty(state.Uri))
            {
                if (state.Uri == Feed && state.Force) throw new InvalidOperationException("Unsafe existing update policy");
                return;
            }
            write();
            var written = read();
            if (!written.Exists || written.Uri != Feed || written.Force) throw new InvalidOperationException("Update registration failed");
        }
        /// <summary>
        /// Example: 10.0.19045 fails because its build is below MinimumBuild, 10.0.22631 passes,
        /// any Major above 10 passes regardless of build, and null gives false.
        /// </summary>
        public static bool IsSupported(Version version) => version != null && (version.Major > 10 || (version.Major == 10 && version.Build >= MinimumBuild));

        internal sealed class State
        {
            public bool Exists;
            public bool Force;
            public string Uri;
        }
    }

    internal sealed class DeploymentFailure : Exception
    {
        public string Operation { get; private set; }
        /// <summary>
        /// Keeps the native code as HResult; the operation text is kept only if it starts with a
        /// letter and has at most 96 letters, digits or dots, otherwise Operation is null.
        /// </summary>
        public DeploymentFailure(int code, string? operation = null) : base("Windows deployment operation failed")
        {
            HResult = code;
            Operation = operation != null && System.Text.RegularExpressions.Regex.IsMatch(operation, @"\A[A-Za-z][A-Za-z0-9.]{0,95}\z") ? operation : null;
        }
    }

    internal sealed class DeploymentPackage
    {
        public string Name, Family, Publisher, FullName, Kind;
        public Version Version;
        public bool Provisioned;
        /// <summary>
        /// A package counts as the target only when its name, family and publisher all match the
        /// constants.
        /// </summary>
        public bool IsTarget => Name == "ElvaTix" && Family == NativeDeployment.Family && Publisher == UpdateRegistrationPolicy.Publisher;
        public int[] UserStates = new int[0];
    }

    internal sealed class NativeDeployment : IPackageDeployment
    {
        public const string Family = "ElvaTix_zm60b6gj0grkw";

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        delegate int InvokeOperation(int operation, [MarshalAs(UnmanagedType.LPWStr)] string argument, [MarshalAs(UnmanagedType.LPWStr)] string dependencies, out IntPtr output);
        /// <summary>
        /// The native library is loaded once, on the first Call, and the delegate is reused; Lazy
        /// caches a load failure and rethrows it on later calls.
        /// </summary>
        static readonly Lazy<InvokeOperation> invoke = new Lazy<InvokeOperation>(LoadSetupExport);
        static InvokeOperation LoadSetupExport()
        {
            // The library is loaded by full path from the application folder, and its dependencies
            // are looked up only in the library's own folder and System32.
            const DllImportSearchPath SecureDirectories = DllImportSearchPath.UseDllDirectoryForDependencies | DllImportSearchPath.System32;
            var path = Path.Combine(System.AppContext.BaseDirectory, "ElvaTixDeployment.dll");
            var module = System.Runtime.InteropServices.NativeLibrary.Load(path, typeof(NativeDeployment).Assembly, SecureDirectories);
            var export = System.Runtime.InteropServices.NativeLibrary.GetExport(module, "FenroBexInvoke");
            return (InvokeOperation)Marshal.GetDelegateForFunctionPointer(export, typeof(InvokeOperation));
        }
        /// <summary>
        /// The output BSTR is converted to a string and freed in finally on both success and
        /// failure. On a non-zero result, the output text, if any, is passed to DeploymentFailure
        /// as the operation, and null arguments are sent as empty strings.
        /// </summary>
        internal static string Call(int operation, string argument, string dependencies)
        {
            var output = IntPtr.Zero;
            try { var result = invoke.Value(operation, argument ?? "", dependencies ?? "", out output); if (result != 0) throw new DeploymentFailure(result, output == IntPtr.Zero ? null : Marshal.PtrToStringBSTR(output)); return Marshal.PtrToStringBSTR(output); }
            finally { if (output != IntPtr.Zero) Marshal.FreeBSTR(output); }
        }
        internal static XmlDocument ReadXml(string value)
        {
            // DTDs are prohibited, there is no resolver and input is capped at 4,194,304
            // characters, so an entity declaration or external reference in the response makes
            // Load throw instead of being expanded.
            var result = new XmlDocument { XmlResolver = null };
            using (var stream = new StringReader(value))
            using (var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 4_194_304 }))
                result.Load(reader);
            return result;
        }
        /// <summary>
        /// allUsers chooses between two operation codes. The response must have a Packages root;
        /// each User child adds its State to UserStates in order, and a missing or malformed
        /// Version, Provisioned or State value throws and fails the whole query.
        /// </summary>
        public DeploymentPackage[] Query(bool allUsers)
        {
            var document = ReadXml(Call(allUsers ? 1 : 0, "", ""));
            if (document.DocumentElement.Name != "Packages") throw new InvalidDataException("Invalid deployment response");
            var result = new List<DeploymentPackage>();
            foreach (XmlElement item in document.DocumentElement.SelectNodes("Package"))
            {
                var states = new List<int>();
                foreach (XmlElement state in item.SelectNodes("User")) states.Add(int.Parse(state.GetAttribute("State")));
                result.Add(new DeploymentPackage
                {
                    Name = item.GetAttribute("Name"),
                    Family = item.GetAttribute("Family"),
                    Publisher = item.GetAttribute("Publisher"),
                    FullName = item.GetAttribute("FullName"),
                    Kind = item.GetAttribute("Kind"),
                    Version = Version.Parse(item.GetAttribute("Version")),
                    Provisioned = bool.Parse(item.GetAttribute("Provisioned")),
                    UserStates = states.ToArray()
                });
            }
            return result.ToArray();
        }

        /// <summary>
        /// Package and dependency paths are passed as absolute file URIs; dependencies are joined
        /// with newlines, and an empty array gives an empty string.
        /// </summary>
        private static string FileUri(string path) => new Uri(Path.GetFullPath(path)).AbsoluteUri;
        private static string DependencyUris(string[] paths) => string.Join("\n", Array.ConvertAll(paths, FileUri));

        public void Stage(string path, string[] dependencies) => Call(2, FileUri(path), DependencyUris(dependencies));
        public void Provision() => Call(3, "", "");
        public void Add(string path, string[] dependencies) => Call(4, FileUri(path), DependencyUris(dependencies));
        public void Deprovision() => Call(5, "", "");
        public void Remove(string fullName) => Call(6, fullName, "");
        /// <summary>
        /// Returns nothing, so a failed check surfaces only as the DeploymentFailure thrown by
        /// Call.
        /// </summary>
        public static void VerifySignature(string path) => Call(7, Path.GetFullPath(path), "");
    }
}
