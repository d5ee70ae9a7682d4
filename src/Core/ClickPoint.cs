/*
 * A screen position to click, stored with data-contract serialization as whole X and Y
 * coordinates.
 */
using System.Runtime.Serialization;

namespace Jigglr.Core
{
    [DataContract]
    public sealed class ClickPoint
    {
        [DataMember] public int X { get; set; }
        [DataMember] public int Y { get; set; }
        public ClickPoint() { }
        public ClickPoint(int x, int y) { X = x; Y = y; }
        public override string ToString() => $"{X}, {Y}";
    }
}
