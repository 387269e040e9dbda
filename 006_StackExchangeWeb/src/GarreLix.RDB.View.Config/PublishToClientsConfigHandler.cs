/*
 * Turns a configuration section into a table saying, per entity set type, whether it is published,
 * with separate section handlers for clients and for peers. Each handler's Create wraps the
 * section in a config object whose constructor runs the shared parsing.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using System.Configuration;

using GarreLix.RDB.Data.StackExchange;

namespace GarreLix.RDB.View.Config
{
  public class PublishToClientsConfigHandler : IConfigurationSectionHandler
  {
    public object Create(object parent, object configContext, XmlNode section)
    {
      return new PublishToClientsConfig(section);
    }
  }

  public class PublishToPeersConfigHandler : IConfigurationSectionHandler
  {
    public object Create(object parent, object configContext, XmlNode section)
    {
      return new PublishToPeersConfig(section);
    }
  }

  public abstract class PublicationConfig
  {
    /// <summary>
    /// Types with no publish node get no entry here.
    /// </summary>
    public Dictionary<EntitySetType, bool> PublishTable = new Dictionary<EntitySetType, bool>();

    protected void ParseConfig(XmlNode section)
    {
      var publishNodes = section.SelectNodes("publish");
      var allowAll = section.Attributes["allow-all"] != null && section.Attributes["allow-all"].Value.ToLower() == "true";

      foreach (XmlNode publish in publishNodes)
      {
        EntitySetType setType;
        // Unparsable names are skipped, and a repeated name keeps its last value; disabled="true"
        // yields allow-all's value, so that type stays published only when allow-all is true.
        if (Enum.TryParse(publish.Attributes["name"].Value, out setType))
          PublishTable[setType] = publish.Attributes["disabled"].Value.ToLower() == "true" ? allowAll : true;        
      }
    }
  }

  public class PublishToClientsConfig : PublicationConfig
  {
    public PublishToClientsConfig(XmlNode section)
    {
      ParseConfig(section);
    }
  }

  public class PublishToPeersConfig : PublicationConfig
  {
    public PublishToPeersConfig(XmlNode section)
    {
      ParseConfig(section);
    }
  }
}
