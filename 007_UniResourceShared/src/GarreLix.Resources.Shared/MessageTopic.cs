/*
 * Describes a message topic with its admin, moderators, folders and links to parent, child and
 * hosted topics, and defines the order in which topics are sorted for display.
 */
using System;
using System.Security;
using System.Security.Permissions;  
using System.Security.Principal;
using System.ComponentModel;        

using GarreLix.Resources.Shared;

namespace GarreLix.Resources.Shared
{
		[Serializable]
		public class MessageTopic : IComparable
		{
				[Description("The site ID of the topic."), ReadOnly(true)]
				public long ID {get{return _id;} set{_id = value;}}

				[Description("The name of the topic.")]
				public string Name {get{return _name;} set{_name = value;}}

				/// <summary>
				/// ExpandableObjectConverter lets a property grid unfold the admin's own
				/// properties, while ReadOnly keeps it from being replaced there.
				/// </summary>
				[Description("The active administrator for the topic."),ReadOnly(true),TypeConverter(typeof(ExpandableObjectConverter))]
				public SiteUser Admin {get{return _admin;}set{_admin=value;}}

				[Description("A collection of moderators for the topic.")]
				public SiteUser[] Moderators 
				{
						get{return _mods;}
						set{_mods=value;}
				}

				private long    _id = -1;
				private string  _name;
				private SiteUser  _admin;
				private SiteUser[]  _mods;

				public string        Details = "";
				public string        Keywords = "";
				public long          GroupID = -1;

				public long           RouteID;
				/// <summary>
				/// Each topic gets its own InBox and OutBox folders when constructed, so these
				/// start non-null.
				/// </summary>
				public MessageFolder  InBox = new MessageFolder("InBox");
				public MessageFolder  OutBox = new MessageFolder("OutBox");
				public MessageFolderRoot UserFolders;
				public bool           InMainPath = true;
				public long           CurrLeafID;
				public int            ContextLevel;
				public MessageTopic   ParentTopic;
				public MessageTopic[] HostedTopics;
				public MessageTopic[] ChildTopics;
				public bool           Selected;
				public bool           Changed;

				/// <summary>
				/// Topics on the main path sort before others. Within the same path state, topics
				/// of different groups order by CurrLeafID ascending and then by ContextLevel
				/// descending, e.g. levels 2 against 4 return 2, so the level-4 topic comes first.
				/// Topics of the same group put selected ones first and then sort by name.
				/// </summary>
				public int CompareTo(object obj)
				{
						MessageTopic o = obj as MessageTopic;

						if (this.InMainPath == o.InMainPath)
						{
								if (this.GroupID != o.GroupID)
								{
										if (this.CurrLeafID != o.CurrLeafID)
											  return (int)(this.CurrLeafID - o.CurrLeafID);

										return o.ContextLevel - this.ContextLevel;													
								}
                            
						    if  (Selected == o.Selected) 
								   return string.Compare(this.Name, o.Name);

								if (Selected)
								    return -1;

								return 1;
						}

                    if (this.InMainPath)
						    return -1;

					  return 1;
				}

				public override string ToString()
				{
						return this._name;
				}
		}
}
