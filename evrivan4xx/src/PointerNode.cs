/// <summary>
/// Wraps another type node in pointer form and appends "*" to the wrapped display name; nested
/// wrappers stack their suffixes, as in Foo**.
/// </summary>
sealed class PointerNode : WrappedTypeNode {
    
    public PointerNode(TypeNode node) : 
            base(node) {
    }
    
    public override int Kind {
        get {
            return 3;
        }
    }
    
    public override bool IsPointer {
        get {
            return true;
        }
    }
    
    public override string DisplayName {
        get {
            return base.DisplayName + "*";
        }
    }
}
