using System;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using DorbeVex.Features.Upgrade;

namespace Upgrade.Tests
{
	/// <summary>
	/// An installation made by a test: AppDir with the app config naming a product of its own, the
	/// product's data folder under CommonApplicationData, and a temp folder for the log.
	/// </summary>
	sealed class Installation : IDisposable
	{
		public readonly string Product;
		public readonly string Root = Path.Combine(Path.GetTempPath(), "upgtest-" + Guid.NewGuid().ToString("N"));

		public Installation(string storageVersion = null, string product = null)
		{
			Product = product ?? "UpgTest" + Guid.NewGuid().ToString("N").Substring(0, 8);
			Directory.CreateDirectory(AppDir);
			Directory.CreateDirectory(TempDir);
			Directory.CreateDirectory(DataDir);
			File.WriteAllText(Path.Combine(AppDir, "-976461591"),
				"<configuration><appSettings><add key=\"-976461613\" value=\"" + Product + "\" /></appSettings></configuration>");
			if (storageVersion != null)
				Sql(StorageDb, "CREATE TABLE TVersion (Version TEXT); INSERT INTO TVersion VALUES (?)", storageVersion);
		}

		public string AppDir => Path.Combine(Root, "app");
		public string TempDir => Path.Combine(Root, "tmp");
		public string DataDir => DataDirOf(Product);
		public string StorageDb => Path.Combine(DataDir, "LANBackup5.sqlite");
		public string ConfigDb => Path.Combine(AppDir, "-976461675");
		public string ProtectDb => Path.Combine(AppDir, "-976461690");
		public string LogText => File.Exists(Path.Combine(TempDir, "-976459350")) ? File.ReadAllText(Path.Combine(TempDir, "-976459350")) : string.Empty;

		public static string DataDirOf(string product) => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), product);

		public UpgradeCommandLine CommandLine(string version, string productName = null) => new UpgradeCommandLine(AppDir, version, productName ?? Product);

		public static void Sql(string db, string sql, params object[] args)
		{
			using (var c = new SQLiteConnection("Data Source=" + db))
			{
				c.Open();
				using (var cmd = c.CreateCommand())
				{
					cmd.CommandText = sql;
					foreach (var a in args)
						cmd.Parameters.Add(new SQLiteParameter { Value = a });
					cmd.ExecuteNonQuery();
				}
			}
		}

		public static object[][] Rows(string db, string sql)
		{
			using (var c = new SQLiteConnection("Data Source=" + db))
			{
				c.Open();
				using (var cmd = c.CreateCommand())
				{
					cmd.CommandText = sql;
					using (var r = cmd.ExecuteReader())
					{
						var rows = new System.Collections.Generic.List<object[]>();
						while (r.Read())
							rows.Add(Enumerable.Range(0, r.FieldCount).Select(i => r.IsDBNull(i) ? null : r.GetValue(i)).ToArray());
						return rows.ToArray();
					}
				}
			}
		}

		public static object Scalar(string db, string sql) => Rows(db, sql).FirstOrDefault()?[0];

		/// <summary>The rows of a query as text: values joined by spaces, rows by commas, NULL for null.</summary>
		public static string Joined(string db, string sql) => string.Join(",", Rows(db, sql).Select(r => string.Join(" ", r.Select(v => v ?? "NULL"))));

		/// <summary>
		/// Runs the built Upgrade.exe under mono as an installer would, with TMPDIR at this
		/// installation's temp folder; returns the exit code and what it printed.
		/// </summary>
		public int Run(string arguments, out string output)
		{
			var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Upgrade.exe") + "\" " + arguments)
			{
				UseShellExecute = false,
				RedirectStandardOutput = true,
				RedirectStandardError = true
			};
			start.EnvironmentVariables["TMPDIR"] = TempDir;
			using (var process = Process.Start(start))
			{
				output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
				process.WaitForExit();
				return process.ExitCode;
			}
		}

		public void Dispose()
		{
			SQLiteConnection.ClearAllPools();
			foreach (var dir in new[] { Root, DataDir })
				if (Directory.Exists(dir))
					Directory.Delete(dir, true);
		}
	}
}
