/*
 * Holds SideMenu records and maps their load list and delete-ID list to XML elements.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace GalreBex
{
  [XmlRoot("sideMenuList")]
  public class SideMenuManager : DBCollection<SideMenu>
  {
    [XmlElement("sideMenu")] public override List<SideMenu> ObjectsToLoad { get; set; }
    [XmlElement("sideMenuIDToDelete")] public override List<long> ObjectIDsToDelete { get; set; }
  }
}
