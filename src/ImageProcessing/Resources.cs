/*
 * Gives internal access to the assembly's string resources by creating one ResourceManager on
 * first use and caching it, and keeps a culture value that can be set.
 */
using System.Resources;

namespace Properties
{
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "2.0.0.0")]
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  internal class Strings
  {
    private static global::System.Resources.ResourceManager resourceManager;
    private static global::System.Globalization.CultureInfo culture;

    internal Strings()
    {
    }

    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
    internal static global::System.Resources.ResourceManager Resources
    {
      get
      {
        // Created on first access and reused afterwards. There is no lock, so two threads can each
        // create one, and the last assignment is kept.
        if (object.ReferenceEquals(resourceManager, null))
        {
          global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager(" .(", typeof(Strings).Assembly);
          resourceManager = temp;
        }
        return resourceManager;
      }
    }

    /// <summary>
    /// Stays null until assigned; no member shown here reads it.
    /// </summary>
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
    internal static global::System.Globalization.CultureInfo Culture
    {
      get
      {
        return culture;
      }
      set
      {
        culture = value;
      }
    }
  }
}
