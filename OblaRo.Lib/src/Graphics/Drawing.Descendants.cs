using OblaRo.Collections;
using System.Collections.Generic;

namespace OblaRo.Graphics;

public abstract partial class Drawing<TSelf> {
  /// <summary>
  /// Every drawing below this one, each child followed by its own descendants.
  /// </summary>
  public IReadOnlyArray<IDrawing> Descendants {
    get {
      var descendants = new List<IDrawing>();
      AddDescendants(this, descendants);
      return descendants.ToReadOnly();
    }
  }

  IParent IChild.Parent {
    get => this.Parent;
    set => this.Parent = (IDrawing)value;
  }

  private static void AddDescendants(IDrawing drawing, List<IDrawing> descendants) {
    foreach (var child in drawing.Children) {
      descendants.Add(child);
      AddDescendants(child, descendants);
    }
  }
}
