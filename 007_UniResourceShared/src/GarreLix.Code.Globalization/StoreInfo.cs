/*
 * Describes a resource store: its name, texts, id, data block size, database file extensions and
 * whether it is local.
 */
using System;
using System.Security.Principal;
 
using GarreLix.Resources.Shared;

namespace GarreLix.Code.Globalization
{
		[Serializable]
		public class StoreInfo
		{
				public string     Name {get{return _name;} set{_name = value;}}
				public string     BriefInfo {get{return _brief;} set{_brief = value;}}
				public string     Description;
                public string     AssemblyID;
				/// <summary>
				/// StoreID starts at -1 and DBExtensions at an empty array, so a new instance has
				/// no null array.
				/// </summary>
				public int        StoreID {get{return _id;} set{_id = value;}}
				public int        DataBlockSize = 50;
				public string[]   DBExtensions = new string[0];
				public bool       IsLocal = true;

				private string _name;
				private string _brief;
				private int    _id = -1;
		}
}
