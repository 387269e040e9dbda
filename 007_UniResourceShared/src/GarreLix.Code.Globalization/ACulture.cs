/*
 * Holds one culture choice for a picker: LoadCulture copies a CultureInfo's name and a display
 * label, and CompareTo orders entries by how recently each was selected.
 */
using System;
using System.Windows.Forms;
using System.Globalization;
using System.Resources; // ResourceManager
using System.Windows.Forms.Design;
using System.Drawing.Design;


namespace GarreLix.Code.Globalization
{
		[Serializable]
		public class ACulture : IComparable
		{
				public DateTime LastSelected = new DateTime(0);

				private string dispName;
				private string code;						

				public string DispName 
				{ 
						get { return dispName; } 
						set { dispName = value; }
				}
				
				public string Code 
				{ 
						get { return code; } 
						set { code = value; }
				}

				public void LoadCulture(CultureInfo ci)
				{
						code = ci.Name;
						// When the native and display names differ, the label shows both, native
						// name first, joined by an arrow.
						if (ci.DisplayName != ci.NativeName)
								dispName = ci.NativeName + " -> " + ci.DisplayName;
						else
								dispName = ci.DisplayName;
				}

				public int CompareTo(object obj)
				{
						ACulture o = (ACulture)obj;

						// A zero tick count means never selected, so two unselected cultures sort
						// alphabetically by label; otherwise the later LastSelected sorts first,
						// and any other case returns -1.
						if (LastSelected.Ticks == 0 && o.LastSelected.Ticks == 0)
								return string.Compare(this.DispName, o.DispName);

						if (o.LastSelected > LastSelected)
								return 1;

						return -1;
				}
		}
}
