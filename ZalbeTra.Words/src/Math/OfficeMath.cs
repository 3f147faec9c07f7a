/*
 * Wraps one OMML element as a document node. The math object type is the element's local name, and
 * the display type comes from whether its parent is an oMathPara. Child listing filters direct
 * children or all descendants through Factory.
 */
using DocumentFormat.OpenXml;
using System;
using System.Collections.Generic;
using System.Linq;
using M = DocumentFormat.OpenXml.Math;
namespace ZalbeTra.Words.Math
{
    /// <summary>
    /// An Office Math (OMML) object node.
    /// </summary>
    public sealed class OfficeMath : Node
    {
        internal OfficeMath(OpenXmlElement xml, Document doc) : base(xml, doc) { }
        public override NodeType NodeType => ZalbeTra.Words.NodeType.OfficeMath;

        public NodeRendererStub GetMathRenderer() => new NodeRendererStub();
        /// <summary>
        /// Falls back to "oMath" when no element is attached.
        /// </summary>
        public string MathObjectType => Xml?.LocalName ?? "oMath";
        // parent m:oMathPara ⇒ "Display", otherwise "Inline".
        public string DisplayType => Xml?.Parent?.LocalName == "oMathPara"
                                        ? "Display" : "Inline";

        public NodeCollection GetChildNodes(NodeType type, bool isDeep)
        {
            // isDeep picks every descendant at any depth; otherwise only direct children are
            // listed.
            IEnumerable<OpenXmlElement> d = isDeep ? Xml.Descendants() : Xml.ChildElements;
            // A specific type keeps only elements that Factory maps to it, while Any keeps every
            // element except those Factory.IsProps flags.
            d = type != NodeType.Any
                ? d.Where(e => Factory.TypeOf(e) == type)
                : d.Where(e => !Factory.IsProps(e));
            // The element itself is passed as the third argument only for a shallow listing; a
            // deep listing passes null.
            return new NodeCollection(d.ToList(), Document, isDeep ? null : Xml);
        }
    }
}
