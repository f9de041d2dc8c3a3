/// <summary>
/// A named type node that stores two freely settable values, an arbitrary payload object and an
/// integer ordinal, and reports itself as a value node.
/// </summary>
sealed class ValueNode : TypeNode {
    
    private object payload;
    
    private int ordinal;
    
    public object Payload {
        get {
            return this.payload;
        }
        set {
            this.payload = value;
        }
    }
    
    public int Ordinal {
        get {
            return this.ordinal;
        }
        set {
            this.ordinal = value;
        }
    }
    
    public override int Kind {
        get {
            return 1;
        }
    }
    
    public override bool IsValue {
        get {
            return true;
        }
    }
    
    public ValueNode(string name) : 
            base(name) {
    }
}
