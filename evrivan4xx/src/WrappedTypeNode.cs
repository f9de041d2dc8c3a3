/// <summary>
/// Base class for nodes that decorate another type node. The display name and assembly are read
/// through the wrapped node, and setting the assembly writes it onto the wrapped node. Subclasses
/// append a suffix to DisplayName, and QualifiedName uses that overridden name, so a by-ref wrapper
/// of Foo in assembly Lib gives "Foo&amp;, Lib".
/// </summary>
abstract class WrappedTypeNode : TypeNode {
    
    private TypeNode wrapped;
    
    public TypeNode Wrapped {
        get {
            return this.wrapped;
        }
        set {
            this.wrapped = value;
        }
    }
    
    public override string DisplayName {
        get {
            TypeNode node = this.Wrapped;
            if ((node == null)) {
                return null;
            }
            return node.DisplayName;
        }
    }
    
    public override bool IsWrapper {
        get {
            return true;
        }
    }
    
    public override string QualifiedName {
        get {
            if ((this.Assembly == null)) {
                return this.DisplayName;
            }
            return (this.DisplayName 
                        + (", " + this.Assembly.Name));
        }
    }
    
    public override AssemblyNode Assembly {
        get {
            TypeNode node = this.Wrapped;
            // With no wrapped node there is no assembly, so QualifiedName falls back to the bare
            // display name.
            if ((node == null)) {
                return null;
            }
            return node.Assembly;
        }
        set {
            this.Wrapped.Assembly = value;
        }
    }
    
    internal WrappedTypeNode(TypeNode node) {
        this.Wrapped = node;
    }
}
