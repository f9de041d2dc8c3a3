/// <summary>
/// An array wrapper around another type node. Its display name is the wrapped node's name plus a
/// suffix that the inherited FormatElements builds from Elements. The suffix is computed on first
/// use and then cached.
/// </summary>
sealed class ArrayNode : WrappedTypeNode {
    
    private string elementSuffix;
    
    public TypeNode[] Elements;
    
    public override int Kind {
        get {
            return 2;
        }
    }
    
    public override bool IsArray {
        get {
            return true;
        }
    }
    
    public bool HasElements {
        get {
            return ((this.Elements != null) 
                        && (this.Elements.Length > 0));
        }
    }
    
    public ArrayNode(TypeNode node) : 
            base(node) {
    }
    
    public override string DisplayName {
        get {
            return base.DisplayName + this.BuildElementSuffix();
        }
    }
    
    private string BuildElementSuffix() {
        // Elements assigned after the first DisplayName read are never reflected. With no elements
        // the cached value is "", which is not null, so it is not rebuilt.
        if ((this.elementSuffix == null)) {
            this.elementSuffix = ((this.HasElements == true) 
                        ? this.FormatElements(this.Elements) 
                        : "");
        }
        return this.elementSuffix;
    }
}
