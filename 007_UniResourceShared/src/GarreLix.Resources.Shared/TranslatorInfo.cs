/*
 * Names a translation service and its TranslationServices id, which starts as Unknown.
 */
using System;

namespace GarreLix.Resources.Shared
{
		[Serializable]
		public class TranslatorInfo
		{
				public string Name {get{return _name;} set{_name = value;}}
				public TranslationServices ID {get{return _id;} set{_id = value;}}

				private string _name = "";
				private TranslationServices _id = TranslationServices.Unknown;
		}
}
