/*
 * Defines nullable value types for geometric database values (point, line segment, circle, box,
 * polygon and path) that convert to and from the server's bracketed text form. Every composite
 * Parse removes spaces where needed, returns the type's Null for empty input or any text
 * containing "null", and then walks the string with PgSqlPoint.ParseNextPoint, which reads one
 * "(x,y)" group and leaves a shared index on its closing parenthesis. ToString builds the same
 * text with "." as the decimal separator, so XML serialization can write ToString output and read
 * it back through Parse. Equality treats two null values as equal and a null value as unequal to
 * any non-null one.
 */
using System;
using System.Data.SqlTypes;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

using Devart.Common;

namespace Devart.Data.PostgreSql {
  /// <include file='PostgreSql.doc.xml' path='doc/class[@name="PgSqlPath"]/*'/>
  [Serializable]
  [ComVisibleAttribute(true)]
  public struct PgSqlPath : INullable, IXmlSerializable {

    /// <summary>
    /// Null marker for the path: a null array means SQL NULL, while an empty array is a non-null
    /// path with no points.
    /// </summary>
    private PgSqlPoint[] _points;
    /// <summary>
    /// Chooses the brackets in the text form: true gives "(...)" and false gives "[...]".
    /// </summary>
    private bool _isClosedPath;

    /// <include file='PostgreSql.doc.xml' path='/docs/class[@name="PgSqlPath"]/constructor/doc[@name="PgSqlPath1"]/*'/>
    public PgSqlPath(bool isClosedPath, PgSqlPoint[] points) {
      _isClosedPath = isClosedPath;

      // Cloning copies the caller's array, so later writes to that array do not change this path;
      // the PgSqlPoint elements are structs and are copied with it.
      if (points != null)
        _points = (PgSqlPoint[])points.Clone();
      else
        _points = null;
    }

    /// <include file='PostgreSql.doc.xml' path='/docs/class[@name="PgSqlPath"]/propertygroup[@name="Properties"]/property[@name="Points"]/doc/*'/>
    public PgSqlPoint[] Points {
      get { return _points; }
    }

    /// <include file='PostgreSql.doc.xml' path='/docs/class[@name="PgSqlPath"]/propertygroup[@name="Properties"]/property[@name="IsClosedPath"]/doc/*'/>
    public bool IsClosedPath {
      get { return _isClosedPath; }
    }

    /// <include file='PostgreSql.doc.xml' path='/docs/class[@name="PgSqlPath"]/propertygroup[@name="Properties"]/property[@name="IsNull"]/doc/*'/>
    public bool IsNull {
      get {
        // Only the array decides nullness, so default(PgSqlPath) is also null because its array
        // field starts out null.
        return (_points == null);
      }
    }

    /// <include file='PostgreSql.doc.xml' path='/docs/class[@name="PgSqlPath"]/fieldgroup[@name="Fields"]/field[@name="Null"]/doc/*'/>
    public static PgSqlPath Null = new PgSqlPath(false, null);

    /// <doc path="/docs/class[@name="PgSqlPath"]/operator[@name="Equality"]/*" />
    public static bool operator ==(PgSqlPath left, PgSqlPath right) {
      // The two null checks come first so that the Points.Length reads below never meet a null
      // array.
      if (left.IsNull) {
        // IsNull or null
        if (right.IsNull) {
          // is both null
          return true;
        }
        else {
          // not both null
          return false;
        }
      }
      else {
        if (right.IsNull) {
          return false;
        }
      }

      // Paths with different point counts stay unequal; with the same count, the first pair of
      // points that differ ends the loop with false.
      bool res = false;
      if (left.Points.Length == right.Points.Length) {
        res = true;
        for (int i = 0; i < left.Points.Length; i++) {
          if (left.Points[i] != right.Points[i]) {
            res = false;
            break;
          }
        }
      }
      return res;
    }

    /// <doc path="/docs/class[@name="PgSqlPath"]/operator[@name="Inequality"]/*" />
    public static bool operator !=(PgSqlPath left, PgSqlPath right) {
      // Mirrors operator == step by step and returns the negated result, with both nulls giving
      // false.
      if (left.IsNull) {
        // IsNull or null
        if (right.IsNull) {
          // is both null
          return false;
        }
        else {
          // not both null
          return true;
        }
      }
      else {
        if (right.IsNull) {
          return true;
        }
      }

      // If we've gotten to this point, values are not null
      bool res = true;
      // With equal counts, the result starts as "equal" and flips at the first pair of points that
      // differ.
      if (left.Points.Length == right.Points.Length) {
        res = false;
        for (int i = 0; i < left.Points.Length; i++) {
          if (left.Points[i] != right.Points[i]) {
            res = true;
            break;
          }
        }
      }
      return res;
    }

    /// <doc path="/docs/class[@name="PgSqlPath"]/method[@name="Parse"]/*" />
    public static PgSqlPath Parse(string val) {
      // if closed expect (( and ))
      // if open expect [( and )]
      val = val.Replace(" ", string.Empty);
      // Any occurrence of "null", in any letter case, turns the whole value into Null before any
      // character positions are read.
      if (Utils.IsEmpty(val) || val.ToLower().IndexOf("null") > -1)
        return Null;

      // Example "[(0,0),(1,1)]": pos 1 is the first '('; ParseNextPoint stops on ')' at index 5,
      // pos becomes 7 (the next '('), then 11, then 13, which equals the length and ends the loop
      // with two points.
      int pos = 1; // skip outer ( or [
      System.Collections.ArrayList points = new System.Collections.ArrayList();
      PgSqlPoint pt;
      // Each pass expects pos to sit on a '(' because ParseNextPoint drops the first character of
      // the group it cuts out.
      while (pos < val.Length) {
        pt = PgSqlPoint.ParseNextPoint(val, ref pos);
        points.Add(pt);
        // Moves from the ')' just consumed past the ',' so that pos lands on the next '(' or runs
        // past the closing bracket.
        pos += 2; // skip , and (
      }
      // The untyped list is copied into a typed array, which the constructor then clones again.
      PgSqlPoint[] ptArr = new PgSqlPoint[points.Count];
      points.CopyTo(ptArr);

      // As on the server, "[" opens an open path and "(" a closed one.
      bool closed = val[0] != '[';

      // The text's opening bracket decides closedness: "[(0,0),(1,1)]" gives an open path and
      // "((0,0),(1,1))" a closed one.
      return new PgSqlPath(closed, ptArr);
    }

    /// <doc path="/docs/class[@name="PgSqlPath"]/method[@name="ToString"]/*" />
    public override string ToString() {
      if (IsNull)
        return string.Empty;

      StringBuilder res = new StringBuilder();
      // The opening bracket matches IsClosedPath, so Parse reads this output back with the same
      // closedness.
      res.Append(IsClosedPath ? "(" : "[");
      for (int i = 0; i < _points.Length; i++) {
        // The length is 1 only before the first point is appended, so a comma goes before every
        // point except the first.
        if (res.Length > 1)
          res.Append(",");
        res.Append(_points[i].ToString());
      }
      res.Append(IsClosedPath ? ")" : "]");
      return res.ToString();
    }

    /// <exclude/>
    public override int GetHashCode() {
      return base.GetHashCode();
    }

    /// <exclude/>
    public override bool Equals(object obj) {
      // A DBNull argument equals only a null path; any other non-path object gives false.
      if (obj is PgSqlPath) {
        return (this == (PgSqlPath)obj);
      }
      else
        return System.DBNull.Value.Equals(obj) && this.IsNull;
    }


    #region IXmlSerializable members


    /// <summary>
    /// Returning null tells the XML serializer that no schema is supplied, because the value is
    /// written as plain text.
    /// </summary>
    System.Xml.Schema.XmlSchema IXmlSerializable.GetSchema() {
      //no schema needed since the type is mapped to string
      return null;
    }

    void IXmlSerializable.ReadXml(System.Xml.XmlReader reader) {
      // When ReadNilAttribute returns true, the struct is reset to the null state; otherwise the
      // element text is parsed.
      if (PgSqlConverter.ReadNilAttribute(reader)) {
        _points = null;
        _isClosedPath = false;
      }
      else {
        // Parsing into a temporary and copying its fields assigns this struct in place, as ReadXml
        // has no return value.
        PgSqlPath val = Parse(reader.ReadElementString());
        _points = val._points;
        _isClosedPath = val._isClosedPath;
      }
    }

    /// <summary>
    /// Writes either the nil marker or the ToString text, which ReadXml passes back to Parse.
    /// </summary>
    void IXmlSerializable.WriteXml(System.Xml.XmlWriter writer) {
      if (IsNull)
        PgSqlConverter.WriteNilAttribute(writer);
      else
        writer.WriteString(ToString());
    }

    #endregion
  }

  /// <include file='PostgreSql.doc.xml' path='doc/class[@name="PgSqlLSeg"]/*'/>
  [Serializable]
  [ComVisibleAttribute(true)]
  public struct PgSqlLSeg : INullable, IXmlSerializable {

    /// <summary>
    /// Null marker for the segment: it is null when either endpoint is a null point.
    /// </summary>
    private PgSqlPoint _startPoint;
    private PgSqlPoint _endPoint;

    /// <include file='PostgreSql.doc.xml' path='/docs/class[@name="PgSqlLSeg"]/constructor/doc[@name="PgSqlLSeg1"]/*'/>
    public PgSqlLSeg(double x1, double y1, double x2, double y2) {
      // Coordinates always build non-null points, so a segment made this way is never null.
      _startPoint = new PgSqlPoint(x1, y1);
      _endPoint = new PgSqlPoint(x2, y2);
    }

    /// <include file='PostgreSql.doc.xml' path='/docs/class[@name="PgSqlLSeg"]/constructor/doc[@name="PgSqlLSeg2"]/*'/>
    public PgSqlLSeg(PgSqlPoint startPoint, PgSqlPoint endPoint) {
      _startPoint = startPoint;
      _endPoint = endPoint;
    }

    /// <include file='PostgreSql.doc.xml' path='/docs/class[@name="PgSqlLSeg"]/propertygroup[@name="Properties"]/property[@name="StartPoint"]/doc/*'/>
    public PgSqlPoint StartPoint {
      get { return _startPoint; }
    }

    /// <include file='PostgreSql.doc.xml' path='/docs/class[@name="PgSqlLSeg"]/propertygroup[@name="Properties"]/property[@name="EndPoint"]/doc/*'/>
    public PgSqlPoint EndPoint {
      get { return _endPoint; }
    }

    /// <include file='PostgreSql.doc.xml' path='/docs/class[@name="PgSqlLSeg"]/propertygroup[@name="Properties"]/property[@name="IsNull"]/doc/*'/>
    public bool IsNull {
      // One null endpoint is enough to make the whole segment null.
      get { return this._startPoint.IsNull || this._endPoint.IsNull; }
    }

    /// <include file='PostgreSql.doc.xml' path='/docs/class[@name="PgSqlLSeg"]/fieldgroup[@name="Fields"]/field[@name="Null"]/doc/*'/>
    public static PgSqlLSeg Null = new PgSqlLSeg(PgSqlPoint.Null, PgSqlPoint.Null);

    /// <doc path="/docs/class[@name="PgSqlLSeg"]/operator[@name="Equality"]/*" />
    public static bool operator ==(PgSqlLSeg left, PgSqlLSeg right) {
      // Compares endpoints in order through PgSqlPoint's operators, so two segments whose
      // endpoints are null points compare equal, and a segment is unequal to the same segment
      // reversed.
      return (left.StartPoint == right.StartPoint && left.EndPoint == right.EndPoint);
    }

    /// <doc path="/docs/class[@name="PgSqlLSeg"]/operator[@name="Inequality"]/*" />
    public static bool operator !=(PgSqlLSeg left, PgSqlLSeg right) {
      // Negation of operator == by De Morgan's law, using the point inequality for each endpoint.
      return (left.StartPoint != right.StartPoint || left.EndPoint != right.EndPoint);
    }

    /// <doc path="/docs/class[@name="PgSqlLSeg"]/method[@name="Parse"]/*" />
    public static PgSqlLSeg Parse(string val) {
      val = val.Replace(" ",string.Empty);
      // As in the other Parse methods, spaces are removed first and any text containing "null"
      // yields Null.
      if (Utils.IsEmpty(val) || val.ToLower().IndexOf("null") > -1)
        return PgSqlLSeg.Null;

      // Example "[(1,2),(3,4)]": the first point ends on ')' at index 5, pos + 2 gives 7, the '('
      // of the second point.
      int pos = 1; // skip opening [
      PgSqlPoint pt1 = PgSqlPoint.ParseNextPoint(val, ref pos);
      pos += 2; // skip , and ( 
      // The trailing ']' is never examined; only the two "(x,y)" groups are read.
      PgSqlPoint pt2 = PgSqlPoint.ParseNextPoint(val, ref pos);
      return new PgSqlLSeg(pt1, pt2);
    }

    /// <doc path="/docs/class[@name="PgSqlLSeg"]/method[@name="ToString"]/*" />
    public override string ToString() {
      if (IsNull)
        return string.Empty;
      // Each endpoint formats itself as "(x,y)" with a '.' decimal point, giving text such as
      // "[(1,2),(3,4)]".
      return string.Format("[{0},{1}]", _startPoint, _endPoint);
    }

    /// <exclude/>
    public override int GetHashCode() {
      return base.GetHashCode();
    }

    /// <exclude/>
    public override bool Equals(object obj) {
      // A DBNull argument equals only a null segment.
      if (obj is PgSqlLSeg) {
        return (this == (PgSqlLSeg)obj);
      }
      else
        return System.DBNull.Value.Equals(obj) && this.IsNull;
    }

    #region IXmlSerializable members

    System.Xml.Schema.XmlSchema IXmlSerializable.GetSchema() {
      //no schema needed since the type is mapped to string
      return null;
    }

    void IXmlSerializable.ReadXml(System.Xml.XmlReader reader) {
      // For a nil element both endpoints become PgSqlPoint.Null, which makes IsNull true.
      if (PgSqlConverter.ReadNilAttribute(reader)) {
        _startPoint = Devart.Data.PostgreSql.PgSqlPoint.Null;
        _endPoint = Devart.Data.PostgreSql.PgSqlPoint.Null;
      }
      else {
        // Copies both endpoints from the parsed temporary into this struct.
        PgSqlLSeg val = Parse(reader.ReadElementString());
        _startPoint = val._startPoint;
        _endPoint = val._endPoint;
      }
    }

    void IXmlSerializable.WriteXml(System.Xml.XmlWriter writer) {
      if (IsNull)
        PgSqlConverter.WriteNilAttribute(writer);
      else
        writer.WriteString(ToString());
    }

    #endregion

  }

  /// <include file='PostgreSql.doc.xml' path='doc/class[@name="PgSqlCircle"]/*'/>
  [Serializable]
  [ComVisibleAttribute(true)]
  public struct PgSqlCircle : INullable, IXmlSerializable {

    /// <summary>
    /// Only the center decides nullness; the radius is not consulted by IsNull.
    /// </summary>
    private PgSqlPoint _center;
    private double _radius;

    /// <include file='PostgreSql.doc.xml' path='/docs/class[@name="PgSqlCircle"]/constructor/doc[@name="PgSqlCircle1"]/*'/>
    public PgSqlCircle(PgSqlPoint center, double radius) {
      _center = center;
      _radius = radius;
    }

    /// <include file='PostgreSql.doc.xml' path='/docs/class[@name="PgSqlCircle"]/constructor/doc[@name="PgSqlCircle2"]/*'/>
    public PgSqlCircle(double x, double y, double radius) {
      _center = new PgSqlPoint(x, y);
      _radius = radius;
    }

    /// <include file='PostgreSql.doc.xml' path='/docs/class[@name="PgSqlCircle"]/propertygroup[@name="Properties"]/property[@name="Center"]/doc/*'/>
    public PgSqlPoint Center {
      get { return _center; }
    }

    /// <include file='PostgreSql.doc.xml' path='/docs/class[@name="PgSqlCircle"]/propertygroup[@name="Properties"]/property[@name="Radius"]/doc/*'/>
    public double Radius {
      get { return _radius; }
    }

    /// <include file='PostgreSql.doc.xml' path='/docs/class[@name="PgSqlCircle"]/propertygroup[@name="Properties"]/property[@name="IsNull"]/doc/*'/>
    public bool IsNull {
      get {
        // A circle with a null center is null whatever its radius, so Null uses a radius of 0.
        return (this._center.IsNull);
      }
    }

    /// <include file='PostgreSql.doc.xml' path='/docs/class[@name="PgSqlCircle"]/fieldgroup[@name="Fields"]/field[@name="Null"]/doc/*'/>
    public static PgSqlCircle Null = new PgSqlCircle(PgSqlPoint.Null, 0);

    /// <doc path="/docs/class[@name="PgSqlCircle"]/operator[@name="Equality"]/*" />
    public static bool operator ==(PgSqlCircle left, PgSqlCircle right) {
      // Null checks come first; non-null circles are equal only when the centers match and the
      // radii are equal as doubles.
      if (left.IsNull) {
        // IsNull or null
        if (right.IsNull) {
          // is both null
          return true;
        }
        else {
          // not both null
          return false;
        }
      }
      else {
        if (right.IsNull) {
          return false;
        }
      }

      // If we've gotten to this point, values are not null
      if (left.Center == right.Center && left.Radius == right.Radius)
        return true;
      // Reached when the center or the radius differs.
      return false;
    }

    /// <doc path="/docs/class[@name="PgSqlCircle"]/operator[@name="Inequality"]/*" />
    public static bool operator !=(PgSqlCircle left, PgSqlCircle right) {
      if (left.IsNull) {
        // IsNull or null
        if (right.IsNull) {
          // is both null
          return false;
        }
        else {
          // not both null
          return true;
        }
      }
      else {
        if (right.IsNull) {
          return true;
        }
      }

      // If we've gotten to this point, values are not null
      if (left.Center != right.Center || left.Radius != right.Radius)
        return true;
      return false;
    }

    /// <doc path="/docs/class[@name="PgSqlCircle"]/method[@name="Parse"]/*" />
    public static PgSqlCircle Parse(string val) {
      val = val.Replace(" ", string.Empty);
      if (Utils.IsEmpty(val) || val.ToLower().IndexOf("null") > -1)
        return Null;

      // Example "<(1,2),3>": pos 1 is '(' and the center ends on ')' at index 5.
      int pos = 1; // skip opening <
      PgSqlPoint center = PgSqlPoint.ParseNextPoint(val, ref pos);
      // Skips the ')' and ',' and takes everything up to the final character: in "<(1,2),3>" the
      // start is 5 + 2 = 7 and the length is 9 - 5 - 3 = 1, giving "3" and dropping '>'.
      string radius = val.Substring((pos + 2), (val.Length - pos - 3));
      // Invariant parsing matches the '.' that ToString writes, whatever the current culture is.
      double radiusVal = Double.Parse(radius, NumberFormatInfo.InvariantInfo);
      return new PgSqlCircle(center, radiusVal);
    }

    /// <doc path="/docs/class[@name="PgSqlCircle"]/method[@name="ToString"]/*" />
    public override string ToString() {
      if (IsNull)
        return string.Empty;

      // The current culture's format is cloned because that object can be read-only; only the
      // decimal separator is changed, to ".".
      NumberFormatInfo nfo = (NumberFormatInfo)CultureInfo.CurrentCulture.NumberFormat.Clone();
      nfo.NumberDecimalSeparator = ".";
      // Produces text such as "<(1,2),3.5>", the form that Parse expects.
      return string.Format(nfo, "<{0},{1}>", _center, _radius);
    }

    /// <exclude/>
    public override int GetHashCode() {
      return base.GetHashCode();
    }

    /// <exclude/>
    public override bool Equals(object obj) {
      // Only another PgSqlCircle can compare equal; any other argument yields false.
      if (obj is PgSqlCircle) {
        return (this == (PgSqlCircle)obj);
      }
      return false;
    }

    #region IXmlSerializable members

    System.Xml.Schema.XmlSchema IXmlSerializable.GetSchema() {
      //no schema needed since the type is mapped to string
      return null;
    }

    void IXmlSerializable.ReadXml(System.Xml.XmlReader reader) {
      // A nil element assigns a null center, which makes IsNull true.
      if (PgSqlConverter.ReadNilAttribute(reader)) {
        _center = Devart.Data.PostgreSql.PgSqlPoint.Null;
      }
      else {
        // Copies center and radius from the parsed temporary into this struct.
        PgSqlCircle val = Parse(reader.ReadElementString());
        _center = val._center;
        _radius = val._radius;
      }
    }

    void IXmlSerializable.WriteXml(System.Xml.XmlWriter writer) {
      if (IsNull)
        PgSqlConverter.WriteNilAttribute(writer);
      else
        writer.WriteString(ToString());
    }

    #endregion
  }

  /// <include file='PostgreSql.doc.xml' path='doc/class[@name="PgSqlBox"]/*'/>
  [Serializable]
  [ComVisibleAttribute(true)]
  public struct PgSqlBox : INullable, IXmlSerializable {

    /// <summary>
    /// The constructors keep this corner's X and Y at least as large as those of _lowerLeft for
    /// non-null boxes, so equal boxes have equal fields.
    /// </summary>
    private PgSqlPoint _upperRight;
    private PgSqlPoint _lowerLeft;

    /// <include file='PostgreSql.doc.xml' path='/docs/class[@name="PgSqlBox"]/constructor/doc[@name="PgSqlBox1"]/*'/>
    public PgSqlBox(PgSqlPoint lowerLeft, PgSqlPoint upperRight) {
      // With a null corner, both points are stored as given and no ordering is applied; the box is
      // then null.
      if (lowerLeft.IsNull || upperRight.IsNull) {
        this._upperRight = upperRight;
        this._lowerLeft = lowerLeft;
      }
      else {
        double x1 = lowerLeft.X;
        double x2 = upperRight.X;
        double y1 = lowerLeft.Y;
        double y2 = upperRight.Y;
        // Delegates to the coordinate constructor by assigning to this, so corners given in any
        // order are sorted there.
        this = new PgSqlBox(x1, y1, x2, y2);
      }
    }

    /// <include file='PostgreSql.doc.xml' path='/docs/class[@name="PgSqlBox"]/constructor/doc[@name="PgSqlBox2"]/*'/>
    public PgSqlBox(double x1, double y1, double x2, double y2) {
      // Expect pair that are put in are (x1,y1),(x2,y2)
      // However to avoid weirdness in equating two boxes we enforce this

      if (x1 > x2) {
        // flip two values
        double tmp = x1;
        // Example: x1 = 3, x2 = 1 is swapped to x1 = 1, x2 = 3, so the lower-left X is the smaller
        // value.
        x1 = x2;
        x2 = tmp;
      }
      // Y is sorted on its own, so (3,2),(1,4) becomes lower-left (1,2) and upper-right (3,4).
      if (y1 > y2) {
        // flip two values
        double tmp = y1;
        y1 = y2;
        y2 = tmp;
      }
      // After both swaps, x1 <= x2 and y1 <= y2, so these points really are the lower-left and
      // upper-right corners.
      this._lowerLeft = new PgSqlPoint(x1, y1);
      this._upperRight = new PgSqlPoint(x2, y2);
    }

    /// <include file='PostgreSql.doc.xml' path='/docs/class[@name="PgSqlBox"]/propertygroup[@name="Properties"]/property[@name="UpperRight"]/doc/*'/>
    public PgSqlPoint UpperRight {
      get { return _upperRight; }
    }

    /// <include file='PostgreSql.doc.xml' path='/docs/class[@name="PgSqlBox"]/propertygroup[@name="Properties"]/property[@name="LowerLeft"]/doc/*'/>
    public PgSqlPoint LowerLeft {
      get { return _lowerLeft; }
    }

    /// <include file='PostgreSql.doc.xml' path='/docs/class[@name="PgSqlBox"]/propertygroup[@name="Properties"]/property[@name="IsNull"]/doc/*'/>
    public bool IsNull {
      get {
        // A box is null when either corner is a null point.
        return (this._lowerLeft.IsNull || _upperRight.IsNull);
      }
    }

    /// <include file='PostgreSql.doc.xml' path='/docs/class[@name="PgSqlBox"]/fieldgroup[@name="Fields"]/field[@name="Null"]/doc/*'/>
    public static PgSqlBox Null = new PgSqlBox(PgSqlPoint.Null, PgSqlPoint.Null);

    /// <doc path="/docs/class[@name="PgSqlBox"]/operator[@name="Equality"]/*" />
    public static bool operator ==(PgSqlBox left, PgSqlBox right) {
      // Null checks come first; after that, the sorted corners let two boxes be compared field by
      // field.
      if (left.IsNull) {
        // IsNull or null
        if (right.IsNull) {
          // is both null
          return true;
        }
        else {
          // not both null
          return false;
        }
      }
      else {
        if (right.IsNull) {
          return false;
        }
      }
      // Because constructors sort the corners, boxes built from opposite corner pairs compare
      // equal here.
      if (left.UpperRight == right.UpperRight && left.LowerLeft == right.LowerLeft)
        return true;
      return false;
    }

    /// <doc path="/docs/class[@name="PgSqlBox"]/operator[@name="Inequality"]/*" />
    public static bool operator !=(PgSqlBox left, PgSqlBox right) {
      if (left.IsNull) {
        // IsNull or null
        if (right.IsNull) {
          // is both null
          return false;
        }
        else {
          // not both null
          return true;
        }
      }
      else {
        if (right.IsNull) {
          return true;
        }
      }
      if (left.UpperRight != right.UpperRight || left.LowerLeft != right.LowerLeft)
        return true;
      return false;
    }

    /// <doc path="/docs/class[@name="PgSqlBox"]/method[@name="Parse"]/*" />
    public static PgSqlBox Parse(string val) {
      // Unlike the other composite parsers, this one does not remove spaces before scanning.
      if (Utils.IsEmpty(val) || val.ToLower().IndexOf("null") > -1)
        return Null;

      // Holds the four numbers in the order read: first X, first Y, second X, second Y.
      double[] coord = new double[4];
      // Counts the numbers stored so far and is the next index into coord.
      int dblQuoteCount = 0;
      int start = 0;
      // Scans the text once and treats '(', ')' and ',' as delimiters; the characters between two
      // consecutive delimiters form a number.
      for (int i = 0; i < val.Length; i++) {
        switch (val[i]) {
          case '(':
          case ')':
          case ',':
            // A gap of 1 means two delimiters are adjacent, as in ")," or ",(", so no number lies
            // between them and nothing is stored.
            if ((i - start) > 1) {
              // Example "(3,4),(1,2)": the ',' at index 2 yields "3", the ')' at 4 yields "4",
              // then "1" and "2" follow.
              string sCord = val.Substring(start + 1, i - start - 1);
              coord[dblQuoteCount] = Double.Parse(sCord, NumberFormatInfo.InvariantInfo);
              dblQuoteCount++;
            }
            // The current delimiter becomes the start for the next token.
            start = i;
            break;
          default:
            break;
        }
      }
      // The constructor sorts the corners, so the example gives lower-left (1,2) and upper-right
      // (3,4) even though the upper-right corner came first.
      return new PgSqlBox(coord[0], coord[1], coord[2], coord[3]);
    }

    /// <doc path="/docs/class[@name="PgSqlBox"]/method[@name="ToString"]/*" />
    public override string ToString() {
      // A null box becomes an empty string, which Parse maps back to Null.
      if (IsNull)
        return string.Empty;
      // This writes "(x,y),(x,y)" with upperRight first, as the server does, and no outer brackets
      // are added.
      return string.Format("{0},{1}", _upperRight, _lowerLeft);
    }

    /// <exclude/>
    public override int GetHashCode() {
      return base.GetHashCode();
    }

    /// <exclude/>
    public override bool Equals(object obj) {
      // A DBNull argument equals only a null box.
      if (obj is PgSqlBox) {
        return (this == (PgSqlBox)obj);
      }
      else
        return System.DBNull.Value.Equals(obj) && this.IsNull;
    }

    #region IXmlSerializable members

    System.Xml.Schema.XmlSchema IXmlSerializable.GetSchema() {
      //no schema needed since the type is mapped to string
      return null;
    }

    void IXmlSerializable.ReadXml(System.Xml.XmlReader reader) {
      if (PgSqlConverter.ReadNilAttribute(reader)) {
        _upperRight = PgSqlPoint.Null;
        _lowerLeft = PgSqlPoint.Null;
      }
      else {
        // Parse sorts the corners, so reading back the upper-right-first text from WriteXml
        // restores the same fields.
        PgSqlBox val = Parse(reader.ReadElementString());
        _upperRight = val._upperRight;
        _lowerLeft = val._lowerLeft;
      }
    }

    void IXmlSerializable.WriteXml(System.Xml.XmlWriter writer) {
      if (IsNull) {
        PgSqlConverter.WriteNilAttribute(writer);
      }
      else
        writer.WriteString(ToString());
    }

    #endregion

  }

  /// <include file='PostgreSql.doc.xml' path='doc/class[@name="PgSqlPolygon"]/*'/>
  [Serializable]
  [ComVisibleAttribute(true)]
  public struct PgSqlPolygon : INullable, IXmlSerializable {

    /// <summary>
    /// Null marker for the polygon: a null array is NULL, and an empty array is a non-null polygon
    /// with no vertices.
    /// </summary>
    private PgSqlPoint[] _points;

    /// <include file='PostgreSql.doc.xml' path='/docs/class[@name="PgSqlPolygon"]/constructor/doc[@name="PgSqlPolygon1"]/*'/>
    public PgSqlPolygon(PgSqlPoint[] points) {
      // Cloning copies the caller's array so later writes to it do not alter this polygon.
      if (points != null) {
        _points = (PgSqlPoint[])points.Clone();
      }
      else
        _points = null;
    }


    /// <include file='PostgreSql.doc.xml' path='/docs/class[@name="PgSqlPolygon"]/propertygroup[@name="Properties"]/property[@name="Points"]/doc/*'/>
    public PgSqlPoint[] Points {
      get { return _points; }
    }

    /// <include file='PostgreSql.doc.xml' path='/docs/class[@name="PgSqlPolygon"]/propertygroup[@name="Properties"]/property[@name="IsNull"]/doc/*'/>
    public bool IsNull {
      get {
        // default(PgSqlPolygon) is also null, because its array field starts out null.
        return (_points == null);
      }
    }

    /// <include file='PostgreSql.doc.xml' path='/docs/class[@name="PgSqlPolygon"]/fieldgroup[@name="Fields"]/field[@name="Null"]/doc/*'/>
    public static PgSqlPolygon Null = new PgSqlPolygon(null);

    /// <doc path="/docs/class[@name="PgSqlPolygon"]/operator[@name="Equality"]/*" />
    public static bool operator ==(PgSqlPolygon left, PgSqlPolygon right) {
      // Null checks come first so that Points.Length below never reads a null array.
      if (left.IsNull) {
        // IsNull or null
        if (right.IsNull) {
          // is both null
          return true;
        }
        else {
          // not both null
          return false;
        }
      }
      else {
        if (right.IsNull) {
          return false;
        }
      }

      // Polygons are equal only with the same vertex count and equal vertices in the same order
      // and starting point.
      bool res = false;
      if (left.Points.Length == right.Points.Length) {
        res = true;
        for (int i = 0; i < left.Points.Length; i++) {
          if (left.Points[i] != right.Points[i]) {
            res = false;
            break;
          }
        }
      }
      return res;
    }

    /// <doc path="/docs/class[@name="PgSqlPolygon"]/operator[@name="Inequality"]/*" />
    public static bool operator !=(PgSqlPolygon left, PgSqlPolygon right) {
      if (left.IsNull) {
        // IsNull or null
        if (right.IsNull) {
          // is both null
          return false;
        }
        else { // not both null
          return true;
        }
      }
      else {
        if (right.IsNull) {
          return true;
        }
      }

      // If we've gotten to this point, values aren't null
      bool res = true;
      // With equal counts, the result starts as "equal" and flips at the first pair of vertices
      // that differ.
      if (left.Points.Length == right.Points.Length) {
        res = false;
        for (int i = 0; i < left.Points.Length; i++) {
          if (left.Points[i] != right.Points[i]) {
            res = true;
            break;
          }
        }
      }
      return res;
    }

    /// <doc path="/docs/class[@name="PgSqlPolygon"]/method[@name="Parse"]/*" />
    public static PgSqlPolygon Parse(string val) {
      // Spaces are removed so the index arithmetic below can assume a compact "((x,y),(x,y))"
      // form.
      val = val.Replace(" ", string.Empty);
      if (Utils.IsEmpty(val) || val.ToLower().IndexOf("null") > -1)
        return Null;

      // Example "((0,0),(1,1))": the points end on ')' at 5 and 11, pos goes to 7 and then to 13,
      // the length, which ends the loop.
      int pos = 1; // skip outer (
      System.Collections.ArrayList points = new System.Collections.ArrayList();
      PgSqlPoint pt;
      while (pos < val.Length) {
        pt = PgSqlPoint.ParseNextPoint(val, ref pos);
        points.Add(pt);
        // Moves from the consumed ')' past the ',' so pos rests on the next '(' or runs past the
        // outer ')'.
        pos += 2; // skip , and (
      }
      PgSqlPoint[] ptArr = new PgSqlPoint[points.Count];
      points.CopyTo(ptArr);
      // The constructor clones this array again, so the polygon owns its own copy.
      return new PgSqlPolygon(ptArr);
    }

    /// <doc path="/docs/class[@name="PgSqlPolygon"]/method[@name="ToString"]/*" />
    public override string ToString() {
      if (IsNull)
        return string.Empty;

      StringBuilder res = new StringBuilder();
      res.Append("(");
      for (int i = 0; i < _points.Length; i++) {
        // The length is 1 only before the first point; after it the length is at least 6 (for
        // example "(0,0)" plus "("), so every later point is preceded by a comma.
        if (res.Length > 2)
          res.Append(",");
        res.Append(_points[i].ToString());
      }
      res.Append(")");
      return res.ToString();
    }

    /// <exclude/>
    public override int GetHashCode() {
      return base.GetHashCode();
    }

    /// <exclude/>
    public override bool Equals(object obj) {
      // A DBNull argument equals only a null polygon.
      if (obj is PgSqlPolygon) {
        return (this == (PgSqlPolygon)obj);
      }
      else
        return System.DBNull.Value.Equals(obj) && this.IsNull;
    }

    #region IXmlSerializable members

    System.Xml.Schema.XmlSchema IXmlSerializable.GetSchema() {
      //no schema needed since the type is mapped to string
      return null;
    }

    void IXmlSerializable.ReadXml(System.Xml.XmlReader reader) {
      // A nil element leaves the polygon with a null array, so IsNull becomes true.
      if (PgSqlConverter.ReadNilAttribute(reader)) {
        _points = null;
      }
      else {
        PgSqlPolygon val = Parse(reader.ReadElementString());
        _points = val._points;
      }
    }

    void IXmlSerializable.WriteXml(System.Xml.XmlWriter writer) {
      if (IsNull)
        PgSqlConverter.WriteNilAttribute(writer);
      else
        writer.WriteString(ToString());
    }

    #endregion


  }

  /// <include file='PostgreSql.doc.xml' path='doc/class[@name="PgSqlPoint"]/*'/>
  [Serializable]
  [ComVisibleAttribute(true)]
  public struct PgSqlPoint : INullable, IXmlSerializable {

    /// <summary>
    /// Meaningful only when _isNull is false; the null point keeps both coordinates at 0.
    /// </summary>
    private double _x;
    private double _y;
    /// <summary>
    /// Explicit null flag, since both doubles can hold any value; default(PgSqlPoint) has it false
    /// and is therefore the non-null point (0,0).
    /// </summary>
    private bool _isNull;

    /// <include file='PostgreSql.doc.xml' path='/docs/class[@name="PgSqlPoint"]/constructor/doc[@name="PgSqlPoint1"]/*'/>
    public PgSqlPoint(double x, double y) {
      // Any pair of doubles makes a non-null point.
      _x = x;
      _y = y;
      _isNull = false;
    }

    /// <summary>
    /// Whatever the argument, creates the null point with zero coordinates; it backs the static
    /// Null field.
    /// </summary>
    internal PgSqlPoint(bool IsNull) {
      _x = 0;
      _y = 0;
      _isNull = true;
    }

    /// <include file='PostgreSql.doc.xml' path='/docs/class[@name="PgSqlPoint"]/propertygroup[@name="Properties"]/property[@name="X"]/doc/*'/>
    public double X {
      get { return _x; }
    }

    /// <include file='PostgreSql.doc.xml' path='/docs/class[@name="PgSqlPoint"]/propertygroup[@name="Properties"]/property[@name="Y"]/doc/*'/>
    public double Y {
      get { return _y; }
    }

    /// <include file='PostgreSql.doc.xml' path='/docs/class[@name="PgSqlPoint"]/propertygroup[@name="Properties"]/property[@name="IsNull"]/doc/*'/>
    public bool IsNull {
      get {
        return _isNull;
      }
    }

    /// <include file='PostgreSql.doc.xml' path='/docs/class[@name="PgSqlPoint"]/fieldgroup[@name="Fields"]/field[@name="Null"]/doc/*'/>
    public static PgSqlPoint Null = new PgSqlPoint(true);

    /// <doc path="/docs/class[@name="PgSqlPoint"]/operator[@name="Equality"]/*" />
    public static bool operator ==(PgSqlPoint left, PgSqlPoint right) {
      // Null points equal only each other; two non-null points compare X and Y with double
      // equality.
      if (left.IsNull) {
        // IsNull or null
        if (right.IsNull) {
          // is both null
          return true;
        }
        else {
          // not both null
          return false;
        }
      }
      else {
        if (right.IsNull) {
          return false;
        }
      }
      // Exact comparison: 0.1 + 0.2 and 0.3 differ as doubles, so such points are unequal.
      if (left.X == right.X && left.Y == right.Y)
        return true;
      return false;
    }

    /// <doc path="/docs/class[@name="PgSqlPoint"]/operator[@name="Inequality"]/*" />
    public static bool operator !=(PgSqlPoint left, PgSqlPoint right) {
      if (left.IsNull) {
        // IsNull or null
        if (right.IsNull) {
          // is both null
          return false;
        }
        else {
          // not both null
          return true;
        }
      }
      else {
        if (right.IsNull) {
          return true;
        }
      }
      // Negation of operator ==: any differing coordinate makes the points unequal.
      if (left.X != right.X || left.Y != right.Y)
        return true;
      return false;
    }

    /// <doc path="/docs/class[@name="PgSqlPoint"]/method[@name="Parse"]/*" />
    public static PgSqlPoint Parse(string val) {
      // Text containing "null" in any letter case yields the null point.
      if (Utils.IsEmpty(val) || val.ToLower().IndexOf("null") > -1)
        return PgSqlPoint.Null;
      // The whole string must start with '(' because ParseNextPoint drops its first character.
      int pos = 0;
      return ParseNextPoint(val, ref pos);
    }

    internal static PgSqlPoint ParseNextPoint(string val, ref int pos) {
      // Finds the ')' that ends the group starting at pos; callers place pos on a '('.
      int end = val.IndexOf(')', pos);
      // Cuts out the group including both parentheses, for example "(1.5,2)" from "(1.5,2),(3,4)"
      // with pos 0 and end 6.
      string pt = val.Substring(pos, end - pos + 1);
      pos = end;
      // The second index uses the length of the uncut group, so with "(1.5,2)" of length 7 it
      // removes index 5 of "1.5,2)", the ')' , leaving "1.5,2".
      pt = pt.Remove(0, 1).Remove(pt.Length - 2, 1);
      // The comma is the separator, which is why numbers must use '.' as their decimal mark; only
      // the first two parts are read.
      string[] dCords = pt.Split(',');
      double x = double.Parse(dCords[0], NumberFormatInfo.InvariantInfo);
      double y = double.Parse(dCords[1], NumberFormatInfo.InvariantInfo);
      return new PgSqlPoint(x, y);
    }

    /// <doc path="/docs/class[@name="PgSqlPoint"]/method[@name="ToString"]/*" />
    public override string ToString() {
      if (IsNull)
        return string.Empty;

      // The current culture's format is cloned and given a "." decimal separator, because a ','
      // decimal mark would add a third part when ParseNextPoint splits on commas.
      NumberFormatInfo nfo = (NumberFormatInfo)CultureInfo.CurrentCulture.NumberFormat.Clone();
      nfo.NumberDecimalSeparator = ".";
      // Writes "(x,y)", the group form that ParseNextPoint and every composite ToString depend on.
      return string.Format(nfo, "({0},{1})", this._x, this._y);
    }

    /// <exclude/>
    public override int GetHashCode() {
      return base.GetHashCode();
    }

    /// <exclude/>
    public override bool Equals(object obj) {
      // A DBNull argument equals only the null point.
      if (obj is PgSqlPoint) {
        return (this == (PgSqlPoint)obj);
      }
      else
        return System.DBNull.Value.Equals(obj) && this.IsNull;
    }


    #region IXmlSerializable members


    System.Xml.Schema.XmlSchema IXmlSerializable.GetSchema() {
      //no schema needed since the type is mapped to string
      return null;
    }

    void IXmlSerializable.ReadXml(System.Xml.XmlReader reader) {
      // A nil element only sets the null flag; otherwise the parsed coordinates and flag are
      // copied.
      if (PgSqlConverter.ReadNilAttribute(reader))
        _isNull = true;
      else {
        // Parse maps text containing "null" to the null point, so the copied flag can also be true
        // here.
        PgSqlPoint val = Parse(reader.ReadElementString());
        _x = val._x;
        _y = val._y;
        _isNull = val._isNull;
      }
    }

    /// <summary>
    /// Writes the nil marker for a null point, otherwise the "(x,y)" text that ReadXml parses back.
    /// </summary>
    void IXmlSerializable.WriteXml(System.Xml.XmlWriter writer) {
      if (IsNull)
        PgSqlConverter.WriteNilAttribute(writer);
      else
        writer.WriteString(ToString());
    }

    #endregion
  }
}
