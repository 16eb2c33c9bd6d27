/*
 * Base classes for data transfer objects that copy themselves onto model objects, and for the
 * creatable kinds build those objects first. DtoCreateable stores the source object's type name,
 * minus an optional suffix, in the serialized Type attribute. Create resolves that name back to a
 * type by searching assemblies and namespaces, instantiates it, then deep-copies into it.
 * DtoRootCreateable news up TSource directly instead, and DtoRoot carries a version string and an
 * Upgrade hook that returns false unless overridden.
 */
using System;
using System.Reflection;
using System.Xml.Serialization;
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Settings;

namespace OblaRo.Dto {
    public abstract class Dto<TSource> : Dto, ICanCopyTo<TSource> where TSource : class {
        public abstract void CopyTo(TSource destination, bool deepCopy = false);
    }

    public abstract class DtoCreateable<TSource> : Dto<TSource>, ICanCreate<TSource> where TSource : class {
        private readonly string _omitTypeNameSuffix;

        protected DtoCreateable() : this(null, null) { }

        protected DtoCreateable(TSource o) : this(o, null) { }

        protected DtoCreateable(string omitTypeNameSuffix) : this(null, omitTypeNameSuffix) { }

        protected DtoCreateable(TSource o, string omitTypeNameSuffix) {
            _omitTypeNameSuffix = omitTypeNameSuffix;
            SetType(o);
        }

        public virtual Type GetAssociatedType() {
            // TSource's own namespace is appended last, so any namespaces a subclass supplies are
            // searched first.
            var namespaces = ReadOnlyArray.Append(Namespaces, new[] { typeof(TSource).Namespace });
            Type type = null;
            foreach(var assembly in Assemblies) {
                foreach(var space in namespaces) {
                    // Lookup order per namespace: the name with the suffix, its I-prefixed form,
                    // then both without the suffix. For example, Type "Line" with suffix "Drawing"
                    // in namespace N tries N.LineDrawing, N.ILineDrawing, N.Line, N.ILine. A null
                    // suffix concatenates as empty.
                    type = assembly.GetType(space + "." + this.Type + _omitTypeNameSuffix);
                    if(type == null) type = assembly.GetType(space + ".I" + this.Type + _omitTypeNameSuffix);
                    if(type == null) type = assembly.GetType(space + "." + this.Type);
                    if(type == null) type = assembly.GetType(space + ".I" + this.Type);
                    if(type != null) break;
                }
                if(type != null) break;
            }
            // The first match wins, searching assemblies in the outer loop and namespaces in the
            // inner one. With no match, the result falls back to TSource itself.
            if(type == null) type = typeof(TSource);
            return type;
        }

        public TSource Create() {
            var instance = this.CreateEmpty();
            this.CopyTo(instance, true);
            return instance;
        }

        public TSource CreateEmpty() {
            var type = this.GetAssociatedType();

            Guard.IsNotNull(type, nameof(type));
            
            Guard.IsFalse(type.IsAbstract, "isAbstractType");

            // Passing true lets Activator use a non-public parameterless constructor as well as a
            // public one.
            var instance = (TSource)Activator.CreateInstance(type, true);
            
            Guard.IsNotNull(instance, nameof(instance));
            
            return instance;
        }

        protected void SetType(object o) => this.SetType(o?.GetType());

        protected void SetType(Type t) {
            // A null object or type leaves Type unchanged, so the parameterless constructors keep
            // it null until it is set or deserialized.
            if(t?.Name == null) return;
            var typeName = t.Name;
            // With suffix "Dto", "HighlighterDto" becomes "Highlighter". A name that doesn't end
            // in the suffix is kept whole.
            if(!string.IsNullOrWhiteSpace(_omitTypeNameSuffix) && typeName.EndsWith(_omitTypeNameSuffix)) {
                typeName = typeName.Substring(0, typeName.Length - _omitTypeNameSuffix.Length);
            }
            this.Type = typeName;
        }

        protected virtual IReadOnlyArray<string> Namespaces => ReadOnlyArray<string>.Empty;

        /// <summary>
        /// By default only Dto's own assembly is searched. Subclasses widen the search by
        /// overriding this or Namespaces.
        /// </summary>
        protected virtual IReadOnlyArray<Assembly> Assemblies => ReadOnlyArray.Create(new[] { typeof(Dto).Assembly });

        [XmlAttribute]
        public string Type { get; set; }
    }

    public abstract class DtoRootCreateable<TSource> : DtoRoot<TSource>, ICanCreate<TSource> where TSource : class, new() {
        protected DtoRootCreateable() { }

        protected DtoRootCreateable(Version version) : base(version) { }

        public virtual TSource Create() {
            var instance = new TSource();
            this.CopyTo(instance, true);
            return instance;
        }
    }

    public abstract class DtoRoot<TSource> : DtoRoot, ICanCopyTo<TSource> where TSource : class {
        protected DtoRoot() { }

        protected DtoRoot(Version version) : base(version) { }

        public abstract void CopyTo(TSource destination, bool deepCopy = false);
    }

    public abstract class DtoRoot : Dto {
        protected DtoRoot() { }

        protected DtoRoot(Version version) => Version = version?.ToString(3);

        public virtual bool Upgrade(Version from, Version to) => false;

        [XmlAttribute]
        public string Version { get; set; }
    }
}
