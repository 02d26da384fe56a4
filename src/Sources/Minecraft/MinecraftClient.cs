/*
 * Describes one installed game client, loaded from its JSON description, and turns it into a
 * running game process. GetOutdatedFiles and GetAssetsOutdatedFiles compare files on disk against
 * the hashes in the description to build download lists. ClearModsFolder deletes mod files that
 * are not in an allowed list. Launch builds a command line through CreateStartArguments, which
 * fills an Arguments builder with JVM options, classpath, main class and game arguments.
 * CreateProcess then resolves the Java executable and starts it in the client directory, and Save
 * writes the object back as JSON without the computed Directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.AccessControl;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows;
using CyneNex.Sources.Minecraft;
using Microsoft.Win32;

namespace CyneNex.Sources.Minecraft
{
    /// <summary>
    /// Public fields are filled by JavaScriptSerializer from the client's JSON file, and Save
    /// writes them back the same way; LoadClient then replaces ID with the folder name.
    /// </summary>
    public class MinecraftClient //класс, описывающий определенный клиент
    {
        /// <summary>
        /// AssetPath is appended to Config.RootDirectory, while NativesPath and every
        /// MinecraftFile.File are appended to Directory.
        /// </summary>
        public string ID, Title, Description, Author, Assets, MainClass, AssetRepository, MinecraftParameters, LibrariesPath, NativesPath, AssetPath;
        public bool JustLaunch;
		/// <summary>
		/// The main client jar; GetOutdatedFiles checks it, and it is placed last on the classpath.
		/// </summary>
		public MinecraftFile minecraftClient;
		public Download Download;
		public Index Index;
		/// <summary>
		/// Extra JVM options, added before the fixed ones and passed through as one raw option.
		/// </summary>
		public string Parameters = string.Empty;
		/// <summary>
		/// Selects --session instead of --accessToken for the token argument.
		/// </summary>
		public bool Legacy = false;

		[ScriptIgnore]
		public string Directory { get => $"{Config.RootDirectory}versions\\{ID}\\"; } //директория клиента
		
		/// <summary>
		/// Uses JAVA_HOME if it is set, otherwise the JRE entry named by CurrentVersion in the
		/// registry; returns an empty string when neither gives a path.
		/// </summary>
		private string GetJavaInstallationPath()
		{
			string JavaHome = Environment.GetEnvironmentVariable("JAVA_HOME");

			if(!string.IsNullOrEmpty(JavaHome))
			{
				return JavaHome;
			}

			// Registry64 reads the 64-bit view of the registry even from a 32-bit process.
			using (RegistryKey localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
			{
				using (RegistryKey env = localKey.OpenSubKey(@"SOFTWARE\JavaSoft\Java Runtime Environment", RegistryRights.ExecuteKey))
				{
					if (env == null)
					{
						return string.Empty;
					}

					string current = env.GetValue("CurrentVersion").ToString();

					using (RegistryKey jre = env.OpenSubKey(current))
					{
						if (jre != null)
						{
							return jre.GetValue("JavaHome").ToString();
						}
					}
				}
			}

			return string.Empty;
		}

		/// <summary>
		/// java.exe keeps a console window for debugging, while javaw.exe opens none; portable Java
		/// under the root directory takes precedence over an installed one.
		/// </summary>
		private string BuildJavaPath(bool debugEnabled)
		{
			string javaw = debugEnabled ? "java.exe" : "javaw.exe";

			if (Config.Manager.IsUsingPortableJava(true))
			{
				return $"{Config.RootDirectory}Java\\bin\\{javaw}";
			}

			string InstallationPath = GetJavaInstallationPath();

			// Without an installation path the bare executable name is returned, and starting the
			// process depends on the system finding it.
			if (InstallationPath == string.Empty)
			{
				Logger.ReportNow("Failed to retrieve Java installation path!", MessageType.ERROR, true);

				return javaw;
			}
			
			// TrimEnd avoids a doubled backslash, e.g. C:\Java\jre\ gives
			// C:\Java\jre\bin\javaw.exe.
			var result = $@"{InstallationPath.TrimEnd('\\')}\bin\{javaw}";

			Logger.AddToLog("Java installation path: " + result, MessageType.INFO);

			return result;
		}

		/// <summary>
		/// An empty token makes CreateStartArguments use the current user's session.
		/// </summary>
		public bool Launch(bool debug = false) => Launch(string.Empty, debug);

		public bool Launch(string token, bool debug = false)
		{
			var args = CreateStartArguments(token).ToString();
			
			return CreateProcess(args, debug);
		}

		/// <summary>
		/// Connects straight to a server; this overload passes no debug flag, though
		/// Config.DebugMode can still enable debug output.
		/// </summary>
		public bool Launch(string token, string Server, string Port)
		{
			var args = CreateStartArguments(token, Server, Port).ToString();

			return CreateProcess(args);
		}

		private bool CreateProcess(string args) => CreateProcess(args, false);

		private bool CreateProcess(string args, bool debug)
		{
			try
			{
				// Debug output is on when either the global setting or the caller asks for it.
				var debugEnabled = Config.DebugMode || debug;

				string java = BuildJavaPath(debugEnabled);

				if (debugEnabled)
				{
					// The regex masks the value after --accessToken or --session, so
					// "--accessToken abc123" is logged as "--accessToken ***".
					Logger.AddToLog("Start minecraft with arguments:" + Regex.Replace(args, $@"({Arguments.TOKEN}|{Arguments.TOKEN_LEGACY}) \S+", "$1 ***"), MessageType.INFO);
				}

				// The process is started and not waited on, so true means only that it launched;
				// any exception, such as a missing Java executable, yields false.
				new Process
				{
					StartInfo = new ProcessStartInfo
					{
						UseShellExecute = false,
						WorkingDirectory = Directory,
						Arguments = args,
						FileName = java
					}
				}.Start();

				return true;
			}
			catch
			{
				return false;
			}
		}
		
		/// <summary>
		/// Deletes files under mods whose path relative to Directory, with forward slashes, matches
		/// no allowed File case-insensitively; e.g. ...\versions\X\mods\a.jar is compared as
		/// mods/a.jar. A null list deletes nothing.
		/// </summary>
		public void ClearModsFolder(List<MinecraftFile> allowedFiles, string dir = null, int level = 0)
		{
			if (allowedFiles == null) return;
			// Any other failure, such as a missing mods folder, ends the scan silently.
			try
			{
				string[] entries =
					System.IO.Directory.GetFileSystemEntries(dir ?? $"{this.Directory}mods\\"); //getting mods folder contents

				var basicLength = this.Directory.Length;

				foreach (var path in entries)
				{
					var relativePath = path.Substring(basicLength).Replace("\\", "/");

					if ((File.GetAttributes(path)).HasFlag(FileAttributes.Directory))
					{
						//если папка, то рекурсивно вызывается та же функция, но с передачей параметра dir
						if (level != 1)
						{
							// Recursion stops at level 1, so mods\sub\ is cleaned but
							// mods\sub\deeper\ is never entered.
							ClearModsFolder(allowedFiles, path, level + 1);
						}
					}
					else if (!allowedFiles.Exists(file =>
						         file.File.Equals(relativePath, StringComparison.OrdinalIgnoreCase)))
					{
						//иначе, если это файл, а не папка, и его пути нет в списке разрешённых файлов
						try
						{
							File.Delete(path); //файл удаляется
						}
						catch (UnauthorizedAccessException)
						{
							// Delete failures are reported per file and the scan continues with
							// the next entry.
							Logger.Report($"Нет прав: {path}", MessageType.ERROR, false);
						}
						catch (IOException)
						{
							Logger.Report($"Файл используется другой программой: {path}", MessageType.ERROR, false);
						}
					}
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// The client jar, libraries, natives and mods count as outdated when missing or when their
		/// MD5 differs from Hash. Optional files count only when missing, so local changes to them
		/// are kept. Asset objects are appended from GetAssetsOutdatedFiles.
		/// </summary>
		public List<OutdatedFile> GetOutdatedFiles() //функция проверки устаревших или не полностью установленных файлов
		{
			List<MinecraftFile> filesToUpdate = new List<MinecraftFile>();

			filesToUpdate.Add(minecraftClient);
			filesToUpdate.AddRange(Download.Required.libraries);
			filesToUpdate.AddRange(Download.Required.natives);
			// mods may be absent from the description; libraries and natives are read without a
			// check.
			if (Download.Required.mods != null) filesToUpdate.AddRange(Download.Required.mods);

			List<OutdatedFile> result = new List<OutdatedFile>();

			foreach (MinecraftFile file in filesToUpdate)
			{
				string path = Directory + file.File;

				if (!(File.Exists(path)) || !(Helper.GetMD5HashFile(path).Equals(file.Hash, StringComparison.OrdinalIgnoreCase)))
				{
					// The download URL mirrors the relative path under the content server's
					// clients/ID/ folder.
					result.Add(new OutdatedFile()
					{
						Path = path,
						Url = $"{Config.ContentAddress}clients/{ID}/{file.File}",
						Size = file.Size
					});
				}
			}

			result.AddRange(GetAssetsOutdatedFiles());

			if (Download.Optional != null)
			{
				foreach (MinecraftFile file in Download.Optional)
				{
					string path = Directory + file.File;

					if (!(File.Exists(path)))
					{
						result.Add(new OutdatedFile()
						{
							Path = path,
							Url = $"{Config.ContentAddress}clients/{ID}/{file.File}",
							Size = file.Size
						});
					}
				}
			}

			return result;
		}

		public List<OutdatedFile> GetAssetsOutdatedFiles()
		{
			// Objects come from the content server when the alternative assets setting is on,
			// otherwise from the public Minecraft resources host.
			string host = Config.Manager.IsUsingAlternativeAssetsServer() ? $"{Config.ContentAddress}objects" : "http://resources.download.minecraft.net";

			List<OutdatedFile> result = new List<OutdatedFile>();

			// A failure reading or parsing the index is swallowed and returns the files gathered
			// so far, which is none if the index itself couldn't be read.
			try
			{
				string indexFile = $@"{Config.RootDirectory}\{AssetPath}\indexes\{Assets}.json";
				string json = File.ReadAllText(indexFile);

				// The index maps asset names to entries under its objects key; only Hash and Size
				// of each entry are used.
				var assets = new JavaScriptSerializer().Deserialize<Dictionary<string, Dictionary<string, MinecraftFile>>>(json)["objects"];

				foreach (var asset in assets)
				{
					MinecraftFile file = asset.Value;

					string hash = file.Hash;

					// Objects are stored by hash in a folder named after its first two characters,
					// e.g. hash ab12… lives in objects\ab\ab12…; the URL uses the same layout.
					string path = $@"{Config.RootDirectory}\{AssetPath}\objects\{hash.Remove(2)}\{hash}";

					// Assets are verified with SHA-1, unlike client files, which use MD5.
					if (!File.Exists(path) || !hash.Equals(Helper.GetSha1HashFile(path), StringComparison.OrdinalIgnoreCase))
					{
						result.Add(new OutdatedFile()
						{
							Path = path,
							Url = $"{host}/{hash.Remove(2)}/{hash}",
							Size = file.Size
						});
					}
				}
			}
            catch
			{
			}

			return result;
		}
		
		/// <summary>
		/// Checks the fields needed to build a command line; LoadClient rejects a description that
		/// fails this.
		/// </summary>
		public bool CanStart()
        {
            return Download != null
				&& Download.Required != null

				&& NativesPath != null
				&& NativesPath != string.Empty

                && Directory != null
                && Directory != string.Empty

                && MainClass != null
                && MainClass != string.Empty

                && AssetPath != null
                && AssetPath != string.Empty;
        }

		private Arguments CreateStartArguments(string token)
		{
			// 1536 is passed to the memory setting lookup, and the result becomes both -Xms and
			// -Xmx, fixing the heap size in megabytes.
			var allocatedMemory = Config.Manager.GetAllocatedMemory(1536);

			var minecraftJarPath = Directory + minecraftClient.File;

			// JVM options render as key=value and game arguments as key value. Each key can be
			// added once, because a repeated key makes Dictionary.Add throw. Paths are quoted
			// because they may contain spaces. The game directory loses its trailing backslash,
			// since a backslash before a closing quote would be read as an escaped quote.
			// MinecraftParameters goes in as a bare key, so its text passes through unchanged, and
			// a null value is skipped by Add.
			var result = Arguments.New()
				.AddJava(Parameters)
				.AddJava("-Xss1M -Xmn128M -XX:+UnlockExperimentalVMOptions -XX:+UseG1GC -XX:G1NewSizePercent=20 -XX:G1ReservePercent=20 -XX:MaxGCPauseMillis=50 -XX:G1HeapRegionSize=32M")
				.AddJava("-Xms" + allocatedMemory.ToString() + "M")
				.AddJava("-Xmx" + allocatedMemory.ToString() + "M")
				.AddJava("-Djava.library.path", $"\"{Directory + NativesPath}\"")
				.AddJava("-Dminecraft.client.jar", $"\"{minecraftJarPath}\"")
				.SetMainClass(MainClass)
				.Add(Arguments.ASSETS_DIR, $"\"{Config.RootDirectory + AssetPath}\"")
				.Add(Arguments.ASSETS_INDEX, Assets)
				.Add(Arguments.GAME_DIR, $"\"{Directory.TrimEnd('\\')}\"")
				.Add(Arguments.UUID, Config.CurrentUser.UUID)
				.Add(Arguments.USERNAME, Config.CurrentUser.Login ?? "player")
				.Add(Legacy ? Arguments.TOKEN_LEGACY : Arguments.TOKEN,
					token.Equals(string.Empty) ? Config.CurrentUser.Session : token)
				.Add(MinecraftParameters);

			// The classpath is each library under Directory followed by the client jar, separated
			// by ';', e.g. dir\a.jar;dir\b.jar;dir\client.jar.
			var classpath = new StringBuilder();
			foreach (MinecraftFile file in Download.Required.libraries)
			{
				classpath.Append(Directory).Append(file.File).Append(";");
			}
			classpath.Append(minecraftJarPath);

			result.SetClasspath($"\"{classpath}\"");

			// Window size arguments are added only when a custom resolution is configured.
			if (Config.Manager.IsCustomResolution())
			{
				result.Add(Arguments.WIDTH, Config.Manager.GetWindowWidth());
				result.Add(Arguments.HEIGHT, Config.Manager.GetWindowHeight());
			}

			return result;
		}

		private Arguments CreateStartArguments(string token, string server, string port)
		{
			var arguments = CreateStartArguments(token)
				.Add(Arguments.SERVER, server);

			// 25565 is the game's default port, so --port is left out for it.
			if(!port.Equals("25565"))
			{
				arguments.Add(Arguments.PORT, port);
			}

			return arguments;
		}

		/// <summary>
		/// Writes Directory\ID.json, the file LoadClient reads; returns false on any serialization
		/// or write failure.
		/// </summary>
		public bool Save() //сохранить настройки в json файл
        {
            try
            {
                File.WriteAllText(Directory + ID + ".json", new JavaScriptSerializer().Serialize(this));
                return true;
            }
            catch
            {
                return false;
            }
        }
	}
	
	/// <summary>
	/// Keeps JVM options and game arguments apart and renders JVM options, then -cp with the
	/// classpath, then the main class, then game arguments.
	/// </summary>
	class Arguments
	{
		public static Arguments New() => new Arguments();

		public const string UUID = "--uuid";
		public const string USERNAME = "--username";
		public const string ASSETS_DIR = "--assetsDir";
		public const string ASSETS_INDEX = "--assetIndex";
		public const string GAME_DIR = "--gameDir";
		public const string SERVER = "--server";
		public const string PORT = "--port";
		public const string TOKEN = "--accessToken";
		public const string TOKEN_LEGACY = "--session";
		public const string WIDTH = "--width";
		public const string HEIGHT = "--height";

		/// <summary>
		/// Only spaces are trimmed from keys and values, so tabs and quotes remain.
		/// </summary>
		private readonly char[] Trimmable = new char[] { ' ' };

		private readonly Dictionary<string, string> java = new Dictionary<string, string>();
		private readonly Dictionary<string, string> client = new Dictionary<string, string>();

		private string Classpath = string.Empty;
		/// <summary>
		/// Default main class, used unless SetMainClass replaces it.
		/// </summary>
		private string MainClass = "net.minecraft.client.main.Main";

		public Arguments AddJava(string argument) => AddJava(argument, string.Empty);

		public Arguments AddJava(string argument, string value)
		{
			// Unlike Add, there is no null check here, so both argument and value must be
			// non-null.
			java.Add(argument.Trim(Trimmable), value.Trim(Trimmable));

			return this;
		}

		public Arguments SetClasspath(string classpath)
		{
			Classpath = classpath;

			return this;
		}

		public Arguments SetMainClass(string mainClass)
		{
			MainClass = mainClass;

			return this;
		}

		public Arguments Add(string argument) => Add(argument, string.Empty);

		public Arguments Remove(string argument)
		{
			client.Remove(argument);

			return this;
		}

		public Arguments Add(string argument, string value)
		{
			// Null keys or values are ignored, so optional settings such as a missing
			// MinecraftParameters can be passed unchecked.
			if (argument == null || value == null) return this;

			client.Add(argument.Trim(Trimmable), value.Trim(Trimmable));

			return this;
		}

		/// <summary>
		/// Pairs are joined by spaces, and separator goes between a key and a non-empty value only;
		/// an empty value leaves the key alone, e.g. -Xmx2048M.
		/// </summary>
		private string Join(Dictionary<string, string> list, string separator = " ")
		{
			return string.Join(" ", list.Select(pair =>
			{
				var value = pair.Value;

				if (value.Equals(string.Empty))
				{
					return pair.Key;
				}

				return pair.Key + separator + value;
			}));
		}

		/// <summary>
		/// Returns empty when no classpath was set, which leaves an extra space in ToString.
		/// </summary>
		private string GetClasspathArgument()
		{
			if(!Classpath.Equals(string.Empty))
			{
				return "-cp " + Classpath;
			}

			return string.Empty;
		}

		public override string ToString()
		{
			return Join(java, "=") + " " + GetClasspathArgument() + " " + MainClass + " " + Join(client);
		}

		/// <summary>
		/// The explicit cast gives the same text as ToString.
		/// </summary>
		public static explicit operator string(Arguments arguments) => arguments.ToString();
	}

	/// <summary>
	/// Hash is compared with the SHA-1 of the asset index file during updates.
	/// </summary>
	public class Index
	{
		public string Hash;
		public string Version;
	}

	public class Download
	{
		public Required Required;
		public List<MinecraftFile> Optional;
	}

	public class Required
	{
		public List<MinecraftFile> libraries;
		public List<MinecraftFile> natives;
		public List<MinecraftFile> mods;
	}

    /// <summary>
    /// File is a path relative to the client directory using forward slashes, as ClearModsFolder
    /// compares it; Hash is MD5 for client files and SHA-1 for asset objects.
    /// </summary>
    public class MinecraftFile
    {
        public string File;
        public string Hash;
        public int    Size;
    }

    public enum FileType { R = 1, L, C, U }
    public class ClientFile : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(string propertyName) { if (this.PropertyChanged != null) { this.PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName)); } }
        public string N { get; set; }
        public string H { get; set; }
        /// <summary>
        /// Only T raises PropertyChanged; changes to N and H are not announced.
        /// </summary>
        private FileType t; public FileType T {
            get { return t;  }
            set { t = value; this.NotifyPropertyChanged("T"); }
        }
    }
}
