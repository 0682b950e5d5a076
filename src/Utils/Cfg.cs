/*
 * Hands out a new configuration view object on every call.
 */
using CfgManagerLib;

namespace Utils
{
  public static class Cfg
  {
    public static ConfigurationView GetView()
    {
      return new ConfigurationViewClass();
    }
  }
}
