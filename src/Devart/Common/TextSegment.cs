/*
 * Holds a named text value with a start position and a stored end; the offset is derived from
 * both, and setting it moves only the start.
 */
namespace Devart.Common {
internal class TextSegment
{
  private string _reference;
  private string _value;
  private int _startPosition;
  private int _endPosition;

  public TextSegment(string reference, string value, int startPosition, int endPosition)
  {
    _reference = reference;
    _value = value;
    _startPosition = startPosition;
    // An endPosition of 0 means the end is derived from the reference, so "abc" gives 4.
    if (endPosition == 0)
      _endPosition = reference.Length + 1;
    else
      _endPosition = endPosition;
  }

  public TextSegment(TextSegment source)
  {
    _reference = source._reference;
    _value = source._value;
    _startPosition = source._startPosition;
    _endPosition = source._endPosition;
  }

  public string GetName() { return _reference; }
  public string GetText() { return _value; }
  public void SetText(string value) { _value = value; }
  public int GetPosition() { return _startPosition; }
  public void SetPosition(int value) { _startPosition = value; }
  public int GetSize() { return _endPosition; }
  public int GetOffset() { return _startPosition - _endPosition - 1; }
  /// <summary>
  /// This inverts GetOffset: with end 10, SetOffset(5) stores start 16, and GetOffset returns 16 -
  /// 10 - 1 = 5.
  /// </summary>
  public void SetOffset(int value) { _startPosition = value + _endPosition + 1; }
}
}
