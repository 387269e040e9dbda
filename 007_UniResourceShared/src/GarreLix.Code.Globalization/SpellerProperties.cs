/*
 * Holds spell-checker settings for a property grid, where file-name editors pick dictionary files
 * and the setters cut each picked path down to the part that is stored.
 */
using System;
using System.Windows.Forms.Design;
using System.Drawing.Design;
using System.ComponentModel;

namespace GarreLix.Code.Globalization
{
		[Serializable]
		public class SpellerProperties
		{
				private string folder;
				private string file;
				private string userFile = "";
				private bool ignoreAllCapsWords = true;
				private bool ignoreHtml = true;
				private bool ignoreWordsWithDigits = false;
				private int maxSuggestions = 25;

				[Editor(typeof(FileNameEditor), typeof(UITypeEditor))]
				[Description("The file folder of the dictionaries.")]
				public string Folder 
				{
						get { return folder; }
						// A value whose last dot comes after its last backslash is taken as a file
						// path and cut back to its folder, e.g. "C:\dict\en.dic" gives i=7, j=10
						// and stores "C:\dict"; a value with no dot is kept as given.
						set 
						{
								folder = value;
								int i = folder.LastIndexOf('\\');
								int j = folder.LastIndexOf('.');
								if (j > 0 && i < j) 
									  folder = folder.Substring(0, i); 
						}
				}
				
				[Editor(typeof(FileNameEditor), typeof(UITypeEditor))]
				[Description("The file name of the dictionary.")]
				public string File 
				{
						get { return file; }
						set 
						{
								// Only the name after the last backslash is kept, e.g.
								// "C:\dict\en.dic" becomes "en.dic"; with no backslash, i is -1
								// and the whole string is kept.
								file = value;
								int i = file.LastIndexOf('\\');
								file = file.Substring(i + 1); 
						}
				}

				[Editor(typeof(FileNameEditor), typeof(UITypeEditor))]
				[Description("The file name of the user defined dictionary.")]
				[DefaultValue("")]
				public string UserFile 
				{
						get { return userFile; }
						set 
						{
								// Trimmed the same way as File, so only the bare file name is
								// stored.
								userFile = value;
								int i = userFile.LastIndexOf('\\');
								userFile = userFile.Substring(i + 1); 
						}
				}

				[DefaultValue(true)]
				public bool IgnoreAllCapsWords 
				{
						get { return ignoreAllCapsWords; }
						set { ignoreAllCapsWords = value; }
				}
				
				[DefaultValue(true)]
				public bool IgnoreHtml 
				{
						get { return ignoreHtml; }
						set { ignoreHtml = value; }
				}

				[DefaultValue(false)]
				public bool IgnoreWordsWithDigits
				{
						get { return ignoreWordsWithDigits; }
						set { ignoreWordsWithDigits = value; }
				}

				/// <summary>
				/// The DefaultValue attributes match the field initializers, so a property grid
				/// shows values at these defaults as unchanged.
				/// </summary>
				[DefaultValue(25)]
				public int MaxSuggestions
				{
						get { return maxSuggestions; }
						set { maxSuggestions = value; }
				}
		}
}
