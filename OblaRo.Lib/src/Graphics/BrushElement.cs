/*
 * Empty serializable base for brush element types, typed by their own concrete Transformable
 * subclass.
 */
using System;
using System.Dynamic;
using System.Xml.Serialization;

namespace OblaRo.Graphics
{
    [Serializable]
    public abstract class BrushElement<TSelf> : Transformable<TSelf>, IBrushElement
         where TSelf : BrushElement<TSelf>, new()
    {
    }
}
