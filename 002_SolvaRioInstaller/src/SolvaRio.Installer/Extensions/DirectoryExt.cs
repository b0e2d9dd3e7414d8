/*
 * Directory and size helpers: create, delete and recreate calls that report whether they acted,
 * upward pruning of empty folders, path joining onto a directory, and readable byte sizes.
 */
using System;
using System.IO;
using System.Linq;

#nullable enable

namespace SolvaRio.Installer
{
	public static class DirectoryExt
	{
		public static bool DeleteUnattended(this DirectoryInfo self, bool recursive = true)
		{
			if (self.Exists)
			{
				self.Delete(recursive);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Deletes self and then each empty parent, stopping at the first non-empty folder, at
		/// basePath itself (relative path ".") or outside it; e.g. empty C:\Base\a\b removes b,
		/// then a, and keeps C:\Base.
		/// </summary>
		public static void DeleteEmptyTo(this DirectoryInfo self, string basePath)
		{
			var info = self;
			if (!info.Exists) return;

			for (; ; )
			{
				if (info.EnumerateFileSystemInfos().Any()) break;
				var relative = Path.GetRelativePath(basePath, info.FullName);
				if (relative == "." || relative.Contains("..")) break;
				info.Delete();
				info = info.Parent!;
			}
		}

		public static bool CreateUnattended(this DirectoryInfo self)
		{
			if(!self.Exists)
			{
				self.Create();
				return true;
			}
			return false;
		}

		public static bool RecreateUnattended(this DirectoryInfo self)
		{
			var reallyDeleted = false;
			if (self.Exists)
			{
				self.Delete(true);
				reallyDeleted = true;
			}
			self.Create();
			return reallyDeleted;
		}

		public static string Combine(this DirectoryInfo self, params string[] paths) =>
			Path.Combine(new string[] { self.FullName }.Concat(paths).ToArray());

		public static string FormatSize(this long value)
			=> FormatSize(new long?(value));

		/// <summary>
		/// Thresholds are strict, so 1024 prints "1024 B" while 1536 prints "1.5 KB"; the final
		/// division is by a double, giving one decimal.
		/// </summary>
		public static string FormatSize(this long? value) => value switch
		{
			null => "?",
			> 1024L * 1024 * 1024 => $"{value.Value / 1024 / 1024 / 1024d:F1} GB",
			> 1024L * 1024 => $"{value.Value / 1024 / 1024d:F1} MB",
			> 1024L => $"{value.Value / 1024d:F1} KB",
			_ => $"{value} B",
		};
	}
}
