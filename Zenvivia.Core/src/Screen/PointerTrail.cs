namespace Zenvivia.Core.Screen {
    /// <summary>A pointer movement the system drove; the path runs through the known points from start to destination.</summary>
    public sealed record PointerTrail(PointerKind Kind, ScreenPoint? From, ScreenPoint Point, ScreenPoint? Destination = null) {
        /// <summary>
        /// Null From or Destination points are skipped. The path keeps From, Point, Destination
        /// order and has one to three points.
        /// </summary>
        public IReadOnlyList<ScreenPoint> Path { get { var result = new List<ScreenPoint>(); result.AddRange(new[] { From, (ScreenPoint?)Point, Destination }.Where(point => point.HasValue).Select(point => point!.Value)); return result.AsReadOnly(); } }
        public ScreenPoint End => Destination ?? Point;
    }
}
