/*
 * Declares a two-integer value pair at global scope and, in the Helper namespace, an enumeration
 * of change kinds.
 */
using System.Windows.Forms;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using MQTTnet;
using MQTTnet.Client;
using MQTTnet.Protocol;

internal struct IntPair
{
  public int FirstValue;
  public int SecondValue;
}

namespace Helper
{
  /// <summary>
  /// Members take implicit values from zero in declaration order, so ItemSelected is 0 and
  /// wsChangeStructure is 11; inserting or reordering members shifts later values.
  /// </summary>
  public enum EChange
  {
    ItemSelected,
    ItemChanged,
    ItemCreated,
    ItemDeleted,
    ItemPasted,
    RefreshAllItems,
    Yes,
    wsChangeMembers,
    wsChangeNames,
    wsChangeData,
    wsChangeAll,
    wsChangeStructure
  }
}
