/*
 * Converts an arbitrary object to a bool, an int or a string. A null argument is rejected first
 * through Utils.CheckArgumentNull. A conversion failure is wrapped in an InvalidOperationException
 * whose message comes from the ConvertFailed resource, given the source type and the target type.
 */
using System;

namespace Devart.Common
{
  internal sealed class ValueConverter
  {
    /// <summary>
    /// The private constructor keeps the class from being instantiated; every other member is
    /// static.
    /// </summary>
    private ValueConverter() {
    }

    internal static bool ToBoolean(object value) {
      Utils.CheckArgumentNull(value, "value");

      // A string is first matched as given and then matched again after trimming, so " yes "
      // misses the first two checks and returns true on the second pair.
      string strValue = value as string;
      if (strValue != null) {
        if (Utils.CompareInvariant(strValue, "true") || Utils.CompareInvariant(strValue, "yes"))
          return true;
        if (Utils.CompareInvariant(strValue, "false") || Utils.CompareInvariant(strValue, "no"))
          return false;

        strValue = strValue.Trim();
        if (Utils.CompareInvariant(strValue, "true") || Utils.CompareInvariant(strValue, "yes"))
          return true;
        if (Utils.CompareInvariant(strValue, "false") || Utils.CompareInvariant(strValue, "no"))
          return false;

        // A string that matches none of the keywords goes to bool.Parse, and that exception is not
        // wrapped in InvalidOperationException.
        return bool.Parse(strValue);
      }

      try {
        return System.Convert.ToBoolean(value, null);
      } catch (Exception e) {
        throw new InvalidOperationException(ErrorMessages.GetString("ConvertFailed", value.GetType(), typeof(bool)), e);
      }
    }

    internal static int ToInt32(object value) {
      Utils.CheckArgumentNull(value, "value");

      try {
        return System.Convert.ToInt32(value, null);
      } catch (Exception e) {
        throw new InvalidOperationException(ErrorMessages.GetString("ConvertFailed", value.GetType(), typeof(int)), e);
      }
    }

    internal static string ToText(object value) {
      Utils.CheckArgumentNull(value, "value");

      try {
        // A value that does not implement IConvertible fails the cast, and that failure is
        // reported through the ConvertFailed wrapper.
        return ((IConvertible)value).ToString(null);
      } catch (Exception e) {
        throw new InvalidOperationException(ErrorMessages.GetString("ConvertFailed", value.GetType(), typeof(string)), e);
      }
    }
  }
}
