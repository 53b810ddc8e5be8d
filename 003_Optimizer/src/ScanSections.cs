/*
 * Scan categories as bit flags: each member is a distinct power of two, so a selection combines
 * with bitwise OR and is tested with AND or HasFlag, and each carries a Description label for
 * display.
 */
using System;
using System.ComponentModel;

namespace Optimizer
{
	/// <summary>
	/// With Flags, ToString names every set bit, so Fonts | HelpFiles prints "Fonts, HelpFiles".
	/// </summary>
	[Flags]
	public enum ScanSections
	{
		/// <summary>
		/// Zero is the empty selection, and HasFlag(None) is true for any value.
		/// </summary>
		[Description("None")]
		None = 0,

		[Description("Active XCOM Objects")]
		ActiveXComObjects = 1,

		[Description("Application Paths")]
		ApplicationPaths = 2,

		[Description("Application Settings")]
		ApplicationSettings = 4,

		[Description("Explorer")]
		Explorer = 8,

		[Description("File Path Reference")]
		FilePathReference = 16,

		[Description("Fonts")]
		Fonts = 32,

		[Description("Help Files")]
		HelpFiles = 64,

		[Description("Junk Files")]
		JunkFiles = 128,

		[Description("Recent Docs")]
		RecentDocs = 256,

		[Description("Shared DLLs")]
		SharedDLLs = 512,

		[Description("Shell Extensions")]
		ShellExtensions = 1024,

		[Description("Shortcuts")]
		Shortcuts = 2048,

		[Description("Start Up Items")]
		StartUpItems = 4096,

		[Description("Uninstall Entries")]
		UninstallEntries = 8192,

		[Description("Temporary Files")]
		TemporaryFiles = 16384,

		/// <summary>
		/// This is bit 15, so all sixteen categories OR together to 65535.
		/// </summary>
		[Description("Task Scheduler")]
		TaskScheduler = 32768
	}
}
