/*
 * Folder entity that groups Profiles and nests through the nullable self-referencing Parent_id
 * key, so folders form a tree and a folder without Parent_id sits at the top level.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
//
// Diese Datei ist gedacht für POCO-Templates und kann von diesen überschrieben werden.
//

namespace BrinoLin.Model
{
    public class ProfileFolder :Entity
    {
        public string Name
        {
            get;
            set;
        }
        public int? Parent_id
        {
            get;
            set;
        }
        [ForeignKey("Parent_id")]
        public virtual ProfileFolder Parent
        {
            get;
            set;
        }
        public virtual ICollection<Profile> Profiles
        {
            get;
            set;
        }
        public virtual ICollection<ProfileFolder> ChildrenFolders
        {
            get;
            set;
        }
    }
}
