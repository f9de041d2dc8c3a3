/// <summary>
/// Wraps another type node in by-reference form and appends "&amp;" to the wrapped display name, so
/// Foo becomes Foo&amp;.
/// </summary>
sealed class ByRefNode : WrappedTypeNode {
    
    public override int Kind {
        get {
            return 5;
        }
    }
    
    public override bool IsByRef {
        get {
            return true;
        }
    }
    
    public ByRefNode(TypeNode node) : 
            base(node) {
    }
    
    public override string DisplayName {
        get {
            return base.DisplayName + "&";
        }
    }
}
