namespace Ralvovel.IO {

/// <summary>
/// Provides extended information about file or directory.
/// </summary>
public class FileInfo : System.IComparable, System.IComparable<FileInfo>
{
	/// <summary>
	/// Initializes a new instance of the <see cref="Ralvovel.IO.FileInfo"/> class.
	/// </summary>
	/// <param name="path">Path.</param>
	public FileInfo (string path)
	{
		// A path too long to resolve keeps the text given, minimum times and Normal attributes,
		// with Exists false and Length -1.
		try {
			fullName = System.IO.Path.GetFullPath (path);
			Refresh ();
		} catch (System.IO.PathTooLongException) {
			fullName = path;
			lastAccessTime = lastCreationTime = lastWriteTime = System.DateTime.MinValue;
			attributes = System.IO.FileAttributes.Normal;
		}
	}
	
	/// <summary>
	/// Gets the fully qualified path of the file or directory.
	/// </summary>
	/// <value>The path of the file or directory.</value>
	public string FullName {
		get { return fullName; }
	}
	
	/// <summary>
	/// Gets the the name of the file or directory.
	/// </summary>
	/// <value>The name.</value>
	public string Name {
		get { return System.IO.Path.GetFileName (fullName); }
	}
	
	/// <summary>
	/// Gets the the name of the file or directory that not contains extension.
	/// </summary>
	/// <value>The name of the file or directory that not contains extension.</value>
	public string BaseName {
		get { return System.IO.Path.GetFileNameWithoutExtension (fullName); }
	}
	
	/// <summary>
	/// Gets the full path of containes directory.
	/// </summary>
	/// <value>The full path of containes directory.</value>
	public string DirectoryName {
		get { return System.IO.Path.GetDirectoryName (fullName); }
	}
	
	/// <summary>
	/// Gets the extension of the file.
	/// </summary>
	/// <value>The extension.</value>
	public string Extension {
		get { return System.IO.Path.GetExtension (fullName); }
	}
	
	/// <summary>
	/// Gets the last accessed time.
	/// </summary>
	/// <value>The last accessed time.</value>
	public System.DateTime LastAccessTime {
		get { return lastAccessTime; }
	}
	
	/// <summary>
	/// Gets the creation time.
	/// </summary>
	/// <value>The creation time.</value>
	public System.DateTime CreationTime {
		get { return lastCreationTime; }
	}
	
	/// <summary>
	/// Gets the last update time.
	/// </summary>
	/// <value>The las update time.</value>
	public System.DateTime LastWriteTime {
		get { return lastWriteTime; }
	}
	
	/// <summary>
	/// Gets the attributes.
	/// </summary>
	/// <value>The attributes.</value>
	public System.IO.FileAttributes Attributes {
		get { return attributes; }
	}
	
	/// <summary>
	/// Gets the length of the file.
	/// </summary>
	/// <value>The length of the file or size of the directory.</value>
	public long Length {
		get { return length; }
	}
	
	/// <summary>
	/// Gets a value indicating whether this instance is a directory.
	/// </summary>
	/// <value><c>true</c> if this instance is directory; otherwise, <c>false</c>.</value>
	public bool IsDirectory {
		// Taken from the attributes read at the last refresh, not from the disk now.
		get { return (attributes & System.IO.FileAttributes.Directory) > 0; }
	}
	
	/// <summary>
	/// Gets a value indicating whether this instance exists.
	/// </summary>
	/// <value><c>true</c> if this instance exists; otherwise, <c>false</c>.</value>
	public bool Exists {
		get { return exists; }
	}
	
	/// <summary>
	/// Gets the name of the owner.
	/// </summary>
	/// <value>The name of the owner.</value>
	public string OwnerName {
		get {
			try {
				// Null whenever the owner can't be read.
				System.Security.AccessControl.FileSecurity fileSecurity = System.IO.File.GetAccessControl (fullName);
				return fileSecurity.GetOwner (typeof (System.Security.Principal.NTAccount)).Value;
			} catch (System.IO.IOException) {
				return null;
			} catch (System.UnauthorizedAccessException) {
				return null;
			} catch (System.SystemException) {
				return null;
			}
		}
	}
	
	/// <summary>
	/// Gets the current user access rule.
	/// </summary>
	/// <value>The current user access rule.</value>
	public System.Security.AccessControl.FileSystemAccessRule CurrentAccessRule {
		get {
			try {
				System.Security.AccessControl.FileSecurity fileSecurity = System.IO.File.GetAccessControl (fullName);
				// Inherited rules are included. The first rule naming the user wins, allow or deny
				// alike; otherwise the first rule naming one of the user's groups. Null when none
				// match or reading fails.
				System.Security.AccessControl.AuthorizationRuleCollection rules = fileSecurity.GetAccessRules (true, true, typeof (System.Security.Principal.SecurityIdentifier));
				System.Security.Principal.WindowsIdentity identity = System.Security.Principal.WindowsIdentity.GetCurrent ();
				System.Security.Principal.SecurityIdentifier userId = identity.User;
				foreach (System.Security.AccessControl.FileSystemAccessRule rule in rules) {
					if (userId == rule.IdentityReference) {
						return rule;
					}
				}
				foreach (System.Security.Principal.IdentityReference id in identity.Groups) {
					System.Security.Principal.SecurityIdentifier groupId = (System.Security.Principal.SecurityIdentifier)id;
					foreach (System.Security.AccessControl.FileSystemAccessRule rule in rules) {
						if (groupId == rule.IdentityReference) {
							return rule;
						}
					}
				}
				return null;
			} catch (System.IO.IOException) {
				return null;
			} catch (System.UnauthorizedAccessException) {
				return null;
			} catch (System.SystemException) {
				return null;
			}
		}
	}
	
	/// <summary>
	/// Refresh status informantion.
	/// </summary>
	public void Refresh ()
	{
		// The file branch also covers paths that don't exist.
		Refresh (System.IO.Directory.Exists (fullName) ? (System.IO.FileSystemInfo)new System.IO.DirectoryInfo (fullName) : new System.IO.FileInfo (fullName));
	}
	
	private void Refresh (System.IO.FileSystemInfo info)
	{
		exists = info.Exists;
		lastAccessTime = info.LastAccessTime;
		lastWriteTime = info.LastAccessTime;
		lastCreationTime = info.CreationTime;
		lastWriteTime = info.LastWriteTime;
		attributes = info.Attributes;
		// A folder's Length is -1 until CalculateDirectoryFileSize fills it.
		if ((attributes & System.IO.FileAttributes.Directory) > 0) {
			length = -1;
			return;
		}
		var file = (info as System.IO.FileInfo);
		// For a non-file info the earlier length is kept.
		if (file != null) length = file.Length;
	}
	
	public int CompareTo (object rhs)
	{
		return CompareTo (rhs as FileInfo);
	}
	
	public int CompareTo (FileInfo rhs)
	{
		// Orders by full path, ignoring case.
		return string.Compare (FullName, rhs.FullName, System.StringComparison.OrdinalIgnoreCase);
	}
	
	/// <summary>
	/// Attributes to string.
	/// </summary>
	/// <returns>The to string.</returns>
	/// <param name="attr">Attributes.</param>
	public static string AttributesToString (System.IO.FileAttributes attr)
	{
		System.Text.StringBuilder sb = new System.Text.StringBuilder ();
	
		// Fixed order, space separated: ReadOnly|Hidden gives "Hid RO"; no listed flag gives "".
		if ((attr & System.IO.FileAttributes.Archive) == System.IO.FileAttributes.Archive) sb.Append ("Arc ");
		if ((attr & System.IO.FileAttributes.Device) == System.IO.FileAttributes.Device) sb.Append ("Dev ");
		if ((attr & System.IO.FileAttributes.Directory) == System.IO.FileAttributes.Directory) sb.Append ("Dir ");
		if ((attr & System.IO.FileAttributes.Encrypted) == System.IO.FileAttributes.Encrypted) sb.Append ("Enc ");
		if ((attr & System.IO.FileAttributes.Hidden) == System.IO.FileAttributes.Hidden) sb.Append ("Hid ");
		if ((attr & System.IO.FileAttributes.NotContentIndexed) == System.IO.FileAttributes.NotContentIndexed) sb.Append ("NCI ");
		if ((attr & System.IO.FileAttributes.Offline) == System.IO.FileAttributes.Offline) sb.Append ("Off ");
		if ((attr & System.IO.FileAttributes.ReadOnly) == System.IO.FileAttributes.ReadOnly) sb.Append ("RO ");
		if ((attr & System.IO.FileAttributes.ReparsePoint) == System.IO.FileAttributes.ReparsePoint) sb.Append ("RP ");
		if ((attr & System.IO.FileAttributes.SparseFile) == System.IO.FileAttributes.SparseFile) sb.Append ("SF ");
		if ((attr & System.IO.FileAttributes.System) == System.IO.FileAttributes.System) sb.Append ("Sys ");
		if ((attr & System.IO.FileAttributes.Temporary) == System.IO.FileAttributes.Temporary) sb.Append ("Tmp ");
		return sb.ToString ().TrimEnd(' ');
	}
	
	/// <summary>
	/// Gets the unix style FileSystemRights.
	/// </summary>
	/// <returns>The unix style file system rights.</returns>
	/// <param name="rights">FileSystemRights.</param>
	public static string GetUnixStyleFileSystemRights (System.Security.AccessControl.FileSystemRights rights)
	{
		// Gives only "w" or "-"; no read or execute letter is produced.
		if (Ralvovel.Utilities.EnumEx.IsSet (rights, System.Security.AccessControl.FileSystemRights.Write, 
										System.Security.AccessControl.FileSystemRights.Modify,
										System.Security.AccessControl.FileSystemRights.FullControl))
			return "w";
		return "-";
	}
	
	/// <summary>
	/// Only for folders. Any earlier run is stopped, Length restarts at 0 and grows by the file
	/// lengths of each batch across the whole tree, so it is partial until completion. Folders that
	/// fail add nothing.
	/// </summary>
	public void CalculateDirectoryFileSize (System.ComponentModel.ProgressChangedEventHandler progressChanged, System.ComponentModel.RunWorkerCompletedEventHandler completed)
	{
		Refresh ();
		if (IsDirectory) {
			StopCalculating ();
			length = 0;
			worker = new DirectoryListWorker (FullName, true);
			worker.ProgressChanged += (sender, e) => {
				var infos = e.UserState as FileInfo[];
				// Batches from an earlier, stopped worker are ignored because the field now holds
				// the new one.
				if (infos != null && sender == worker) {
					foreach (var info in infos) {
						if (!info.IsDirectory) length += info.Length;
					}
				}
			};
			// Added after the summing handler, so the caller sees Length including the batch just
			// reported.
			worker.ProgressChanged += progressChanged;
			worker.RunWorkerCompleted += completed;
			worker.RunWorkerCompleted += (sender, e) => {
				((DirectoryListWorker)sender).Dispose ();
				// Cleared only if no newer run has replaced this worker.
				if (sender == worker) worker = null;
			};
			worker.Start ();
		}
	}
	
	public void StopCalculating ()
	{
		// Only requests cancellation; the worker ends after its current folder.
		if (worker != null) worker.Stop ();
	}
	
	private string fullName;
	private System.DateTime lastAccessTime;
	private System.DateTime lastCreationTime;
	private System.DateTime lastWriteTime;
	private System.IO.FileAttributes attributes;
	private long length = -1;
	private bool exists;
	private DirectoryListWorker worker;
}

/// <summary>
/// FileInfo comparer.
/// </summary>
[System.Serializable]
public class FileInfoComparer : System.Collections.Generic.IComparer<FileInfo>, System.ICloneable, System.IEquatable<FileInfoComparer>
{
	/// <summary>
	/// One comparer instance shared by all FileInfoComparer objects.
	/// </summary>
	private static System.StringComparer StringComparer = new Ralvovel.Utilities.FileNameStringComparer ();
	
	public FileInfoComparer ()
	{
		// Defaults: extension, then name, both ascending, folders first.
		PrimaryComparisonType = FileInfoComparisonType.Extension;
		PrimaryOrder = Ralvovel.Utilities.Order.Ascending;
		SecondaryComparisonType = FileInfoComparisonType.FileName;
		SecondaryOrder = Ralvovel.Utilities.Order.Ascending;
		RaiseDirectory = true;
	}
	
	public bool Equals (FileInfo lhs, FileInfo rhs)
	{
		// FileInfo overrides neither Equals nor GetHashCode, so these compare by reference.
		return lhs.Equals (rhs);
	}
	
	public int GetHashCode(FileInfo obj)
	{
		return obj.GetHashCode ();
	}
	
	/// <summary>
	/// Compare the specified lhs and rhs.
	/// </summary>
	/// <param name="lhs">left hand side.</param>
	/// <param name="rhs">right hand side.</param>
	public int Compare (FileInfo lhs, FileInfo rhs)
	{
		// Folders come first in either order: both branches give -1 when only lhs is a folder.
		// PrimaryOrder doesn't reverse this.
		if (RaiseDirectory) {
			var lhsDirectory = lhs.Attributes & System.IO.FileAttributes.Directory;
			var rhsDirectory = rhs.Attributes & System.IO.FileAttributes.Directory;
			
			if (lhsDirectory != rhsDirectory) {
				if (primaryOrder == Ralvovel.Utilities.Order.Ascending) {
					return (lhsDirectory == System.IO.FileAttributes.Directory) ? -1 : 1;
				} else {
					return (rhsDirectory == System.IO.FileAttributes.Directory) ? 1 : -1;
				}
			}
		}
		
		int r = Compare (lhs, rhs, primaryComparisonType, primaryOrder);
		// The secondary key is used only on a primary tie.
		if (r == 0) return Compare (lhs, rhs, secondaryComparisonType, secondaryOrder);
		return r;
	}
	
	private int Compare (FileInfo lhs, FileInfo rhs, FileInfoComparisonType type, Ralvovel.Utilities.Order order)
	{
		switch (type) {
		case FileInfoComparisonType.FileName:
			if (order == Ralvovel.Utilities.Order.Ascending) {
				return StringComparer.Compare (lhs.Name, rhs.Name);
			}
			return StringComparer.Compare (rhs.Name, lhs.Name);
		case FileInfoComparisonType.Extension:
			// Two folders tie on extension; a folder beside a file is judged by its name like any
			// file.
			if((lhs.Attributes & System.IO.FileAttributes.Directory) == System.IO.FileAttributes.Directory
				&& (rhs.Attributes & System.IO.FileAttributes.Directory) == System.IO.FileAttributes.Directory)
				return 0;
			// The extension is the text after the last dot: "x.tar.gz" gives "gz". Names without a
			// dot come first ascending and last descending.
			int i0 = lhs.Name.LastIndexOf (".");
			int i1 = rhs.Name.LastIndexOf (".");
			
			if (order == Ralvovel.Utilities.Order.Ascending) {
				if (i0 == -1 && i1 == -1) return 0;
				if (i0 == -1) return -1;
				if (i1 == -1) return 1;
				return StringComparer.Compare (lhs.Name.Substring (i0 + 1), rhs.Name.Substring (i1 + 1));
			} else {
				if (i1 == -1 && i0 == -1) return 0;
				if (i1 == -1) return -1;
				if (i0 == -1) return 1;
				return StringComparer.Compare (rhs.Name.Substring (i1 + 1), lhs.Name.Substring (i0 + 1));
			}
		case FileInfoComparisonType.Size:
			if (order == Ralvovel.Utilities.Order.Ascending) {
				return lhs.Length.CompareTo (rhs.Length);
			}
			return rhs.Length.CompareTo (lhs.Length);
		case FileInfoComparisonType.Modified:
			if (order == Ralvovel.Utilities.Order.Ascending) {
				return lhs.LastWriteTime.CompareTo (rhs.LastWriteTime);
			}
			return rhs.LastWriteTime.CompareTo (lhs.LastWriteTime);
		case FileInfoComparisonType.Created:
			if (order == Ralvovel.Utilities.Order.Ascending) {
				return lhs.CreationTime.CompareTo (rhs.CreationTime);
			}
			return rhs.CreationTime.CompareTo (lhs.CreationTime);
		case FileInfoComparisonType.Attribute:
			if (order == Ralvovel.Utilities.Order.Ascending) {
				// Attributes are ordered by their enum text, not their value, e.g. "Archive"
				// before "Hidden".
				return string.Compare (lhs.Attributes.ToString (), rhs.Attributes.ToString (), System.StringComparison.OrdinalIgnoreCase);
			}
			return string.Compare (rhs.Attributes.ToString (), lhs.Attributes.ToString (), System.StringComparison.OrdinalIgnoreCase);
		}
		// Any type not handled above sorts by name.
		if(order == Ralvovel.Utilities.Order.Ascending) {
			return StringComparer.Compare (lhs.Name, rhs.Name);
		}
		return StringComparer.Compare (rhs.Name, lhs.Name);
	}
	
	public static FileInfoComparisonType GetComparisonTypeByString (string src)
	{
		// Case-sensitive. Unknown text gives FileName.
		switch (src) {
		case "FileName":
			return FileInfoComparisonType.FileName;
		case "Extension":
			return FileInfoComparisonType.Extension;
		case "Size":
			return FileInfoComparisonType.Size;
		case "Created":
			return FileInfoComparisonType.Created;
		case "Modified":
			return FileInfoComparisonType.Modified;
		case "Attribute":
			return FileInfoComparisonType.Attribute;
		}
		return FileInfoComparisonType.FileName;
	}
	
	/// <summary>
	/// Clone this instance.
	/// </summary>
	public object Clone ()
	{
		// Every field is a value type, so the copy is independent.
		return MemberwiseClone ();
	}
	
	/// <summary>
	/// All five settings must match.
	/// </summary>
	public bool Equals (FileInfoComparer comparer)
	{
		if (PrimaryComparisonType != comparer.PrimaryComparisonType) {
			return false;
		}
		if (PrimaryOrder != comparer.PrimaryOrder) {
			return false;
		}
		if (SecondaryComparisonType != comparer.SecondaryComparisonType) {
			return false;
		}
		if (SecondaryOrder != comparer.SecondaryOrder) {
			return false;
		}
		if (RaiseDirectory != comparer.RaiseDirectory) {
			return false;
		}
		return true;
	}
	
	public FileInfoComparisonType PrimaryComparisonType {
		get { return primaryComparisonType; }
		set { primaryComparisonType = value; }
	}
	
	public Ralvovel.Utilities.Order PrimaryOrder {
		get { return primaryOrder; }
		set { primaryOrder = value; }
	}
	
	public FileInfoComparisonType SecondaryComparisonType {
		get { return secondaryComparisonType; }
		set { secondaryComparisonType = value; }
	}
	
	public Ralvovel.Utilities.Order SecondaryOrder {
		get { return secondaryOrder; }
		set { secondaryOrder = value; }
	}
	
	public bool RaiseDirectory {
		get { return raiseDirectory; }
		set { raiseDirectory = value; }
	}
	
	private FileInfoComparisonType primaryComparisonType;
	private Ralvovel.Utilities.Order primaryOrder;
	private FileInfoComparisonType secondaryComparisonType;
	private Ralvovel.Utilities.Order secondaryOrder;
	private bool raiseDirectory;
}

}
