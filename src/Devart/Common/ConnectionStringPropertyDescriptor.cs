/*
 * Exposes a single connection-string keyword as a component-model property. Every read, write,
 * reset and serialization check goes to the DbConnectionStringBuilder passed as the component,
 * keyed by DisplayName. Any other component reads as null, cannot be reset or serialized, and
 * ignores writes. After a write or reset, the OnValueChanged hook runs only when notification was
 * switched on through SetNotifyOnChange.
 */
using System;
using System.ComponentModel;

namespace Devart.Common
{
  internal class ConnectionStringPropertyDescriptor : PropertyDescriptor
  {
    private Type m_componentType;
    private Type m_propType;
    private bool m_isReadOnly;
    /// <summary>
    /// False by default, so ResetValue and SetValue skip OnValueChanged until
    /// SetNotifyOnChange(true) is called.
    /// </summary>
    private bool m_notifyOnChange = false;
    /// <summary>
    /// The builder key used by every accessor; a DisplayNameAttribute among the attributes takes
    /// precedence over the base display name.
    /// </summary>
    private string m_attrDisplayName;
    public ConnectionStringPropertyDescriptor(
      string name, Type componentType, Type propertyType, bool isReadOnly, Attribute[] attributes)
      : base(name, attributes)
    {
      m_componentType = componentType;
      m_propType = propertyType;
      m_isReadOnly = isReadOnly;
      m_attrDisplayName = base.DisplayName;

      // The first DisplayNameAttribute found wins, and later ones are ignored. Returning early is
      // harmless because every field is already assigned.
      for (int i = 0; i < attributes.Length; ++i)
      {
        Attribute attr = attributes[i];

        if (attr is DisplayNameAttribute)
        {
          m_attrDisplayName = ((DisplayNameAttribute)attr).DisplayName;
          return;
        }
      }
    }

    public override bool CanResetValue(object component)
    {
      DbConnectionStringBuilder csBuilder = component as DbConnectionStringBuilder;
      // Resetting is offered only while the builder holds an explicit entry for the key.
      return csBuilder != null && csBuilder.ShouldSerialize(this.DisplayName);
    }

    public override object GetValue(object component)
    {
      DbConnectionStringBuilder csBuilder = component as DbConnectionStringBuilder;
      object value;
      // A missing key and a non-builder component both give null rather than a default value.
      if (csBuilder != null && csBuilder.TryGetValue(this.DisplayName, out value))
      {
        return value;
      }
      return null;
    }

    public override void ResetValue(object component)
    {
      DbConnectionStringBuilder csBuilder = component as DbConnectionStringBuilder;
      if (csBuilder != null)
      {
        csBuilder.Remove(this.DisplayName);
        if (ShouldNotify())
          OnValueChanged(csBuilder);
      }
    }

    public override void SetValue(object component, object value)
    {
      DbConnectionStringBuilder csBuilder = component as DbConnectionStringBuilder;
      if (csBuilder == null)
      {
        return;
      }
      // For a string property, "" becomes null, and assigning null through the builder's indexer
      // removes the key instead of storing an empty value.
      if (this.PropertyType == typeof(string) && value != null && value.Equals(string.Empty))
      {
        value = null;
      }
      csBuilder[this.DisplayName] = value;
      if (this.ShouldNotify())
        OnValueChanged(csBuilder);
    }

    protected virtual void OnValueChanged(DbConnectionStringBuilder csBuilder)
    {
    }

    public override bool ShouldSerializeValue(object component)
    {
      DbConnectionStringBuilder csBuilder = component as DbConnectionStringBuilder;
      return csBuilder != null && csBuilder.ShouldSerialize(this.DisplayName);
    }

    public override System.Type ComponentType
    {
      get { return m_componentType; }
    }

    public override bool IsReadOnly
    {
      get { return m_isReadOnly; }
    }
    public override System.Type PropertyType
    {
      get { return m_propType; }
    }

    internal bool ShouldNotify()
    {
      return m_notifyOnChange;
    }

    internal void SetNotifyOnChange(bool value)
    {
      m_notifyOnChange = value;
    }

    public override string DisplayName
    {
      get { return m_attrDisplayName; }
    }
  }

}
