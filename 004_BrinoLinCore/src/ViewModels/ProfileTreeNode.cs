/*
 * Represents one entry of a profile tree: a folder, a profile, or a root that has only a display
 * name. Nodes link to their parent and hold children in an observable collection that callers
 * fill. Renaming a node writes the new name into the wrapped folder or profile and notifies
 * bindings.
 */
using BrinoLin.Model;
using BrinoLin.Selections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BrinoLin.Core.ViewModels
{
	public class ProfileTreeNode : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		private void RaisePropertyChanged([CallerMemberName] string propertyName = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		public ProfileFolder Folder { get; }
		public Profile Profile { get; }

		public bool IsFolder => Folder != null;
		public bool IsProfile => Profile != null;
		public bool IsRoot => Folder == null && Profile == null;

		/// <summary>
		/// Null for folder and root nodes; for a profile, the type value is converted through
		/// SelectionEntry to get its string form.
		/// </summary>
		public string ProfileTypeValue => Profile != null ? (string)(SelectionEntry)Profile.ProfileType : null;

		private bool isMultiSelected;

		public ProfileTreeNode Parent { get; set; }
		public ObservableCollection<ProfileTreeNode> Children { get; } = new ObservableCollection<ProfileTreeNode>();

		public ProfileTreeNode(ProfileFolder folder, ProfileTreeNode parent)
		{
			Folder = folder;
			Parent = parent;
			name = folder.Name;
		}

		/// <summary>
		/// Root node with no folder, profile or parent, so IsRoot is true.
		/// </summary>
		public ProfileTreeNode(string name)
		{
			this.name = name;
		}

		public ProfileTreeNode(Profile profile, ProfileTreeNode parent)
		{
			Profile = profile;
			Parent = parent;
			name = profile.Name;
		}

		public bool IsMultiSelected
		{
			get => isMultiSelected;
			set
			{
				if (isMultiSelected == value) return;
				isMultiSelected = value;
				RaisePropertyChanged();
			}
		}

		private string name;
		public string Name
		{
			get => name;
			set
			{
				// An unchanged name returns early, so the entity is not touched and no event is
				// raised.
				if (name == value) return;
				name = value;
				if (Folder != null)
				{
					Folder.Name = value;
				}
				else if (Profile != null)
				{
					Profile.Name = value;
				}
				RaisePropertyChanged();
			}
		}
	}
}
