using System;

namespace Devart.Common
{
  /// <summary>
  /// Designer description given by a resource key (e.g. "DbConnection_User"); the key itself is
  /// the description text.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Event)]
  public class LocalizedDescriptionAttribute : System.ComponentModel.DescriptionAttribute
  {
    public LocalizedDescriptionAttribute(string resourceKey)
      : base(resourceKey)
    {
    }
  }

  /// <summary>
  /// The same description attribute under the name used on adapters and command builders.
  /// </summary>
  public class ResourceKeyAttribute : LocalizedDescriptionAttribute
  {
    public ResourceKeyAttribute(string resourceKey)
      : base(resourceKey)
    {
    }
  }

  /// <summary>
  /// The same description attribute under the name used on parameters.
  /// </summary>
  public class DescriptionAttribute : LocalizedDescriptionAttribute
  {
    public DescriptionAttribute(string resourceKey)
      : base(resourceKey)
    {
    }
  }
}
