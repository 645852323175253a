/*
 * Maps the toggles on a Set node to the signs drawn for them, lists which toggles each variable
 * kind offers, and works out what a toggle leaves in the variable. Apply picks the op; the
 * arithmetic ops go through BuiltInNodes.Arith2 with an unset value swapped for the kind's empty
 * value by Or, and Fit turns the result back into the variable's kind. List and map ops work on
 * the held collection, and the operand comes from the step's input at the given slot.
 */
using System.Collections.Generic;

namespace Modding.Graphs
{
    /// What one toggle on a Set node can do with what the variable held.
    public static class VarOps
    {
        // in the order the Set node lists them, each with the sign you draw a toggle with
        public static readonly (string Op, string Sign)[] All =
        {
            ( "add", "+=" ),
            ( "sub", "-=" ),
            ( "mul", "*=" ),
            ( "div", "/=" ),
            ( "inc", "++" ),
            ( "dec", "--" ),
            ( "toggle", "toggle" ),
            ( "append", "append" ),
            ( "remove", "remove" ),
            ( "put", "put" ),
        };

        /// What this variable's type can be changed by, in the order the menu lists
        /// them.
        public static string[] For( PinKind kind )
        {
            // Every list starts with "set"; Int and Float share one list, as do Vector and Colour,
            // and any kind not named here gets only "set".
            switch( kind )
            {
                case PinKind.Int:
                case PinKind.Float: return new[] { "set", "add", "sub", "mul", "div", "inc", "dec" };
                case PinKind.Bool:  return new[] { "set", "toggle" };
                case PinKind.Text:  return new[] { "set", "add" };
                case PinKind.Vector:
                case PinKind.Colour: return new[] { "set", "add", "sub", "mul" };
                case PinKind.List:  return new[] { "set", "append", "remove" };
                case PinKind.Map:   return new[] { "set", "put", "remove" };
                default:            return new[] { "set" };
            }
        }

        /// <summary>
        /// "set" shows as "=", an op found in All shows its sign, and an unknown op comes back as
        /// written, so Label("inc") is "++" and Label("foo") is "foo".
        /// </summary>
        public static string Label( string op )
        {
            if( op == "set" )
                return "=";
            foreach( var (o, s) in All )
                if( o == op )
                    return s;
            return op;
        }

        /// The value a toggle leaves the variable holding. Built on the nodes
        /// everything else uses, so a toggle and the node it stands in for cannot
        /// diverge.
        internal static Value Apply( string op, PinKind kind, in Value was, Step s, int at )
        {
            switch( op )
            {
                case "add": return Fit( kind, BuiltInNodes.Arith2( BuiltInNodes.ArithOp.Add, Or( in was, kind ), s.In( at ) ) );
                case "sub": return Fit( kind, BuiltInNodes.Arith2( BuiltInNodes.ArithOp.Subtract, Or( in was, kind ), s.In( at ) ) );
                case "mul": return Fit( kind, BuiltInNodes.Arith2( BuiltInNodes.ArithOp.Multiply, Or( in was, kind ), s.In( at ) ) );
                case "div":
                    // An Int variable uses WholeDivide so it stays whole; every other kind uses
                    // Divide.
                    var q = kind == PinKind.Int ? BuiltInNodes.ArithOp.WholeDivide : BuiltInNodes.ArithOp.Divide;
                    return Fit( kind, BuiltInNodes.Arith2( q, Or( in was, kind ), s.In( at ) ) );
                // inc and dec add or take a fixed 1 and read no input at all.
                case "inc": return Fit( kind, BuiltInNodes.Arith2( BuiltInNodes.ArithOp.Add, Or( in was, kind ), Value.Of( 1 ) ) );
                case "dec": return Fit( kind, BuiltInNodes.Arith2( BuiltInNodes.ArithOp.Subtract, Or( in was, kind ), Value.Of( 1 ) ) );
                case "toggle": return Value.Of( !was.Bool );
                case "append":
                    // A missing list starts empty; once it holds 100000 items the new value is
                    // dropped without a problem being reported.
                    var xs = was.List ?? new List<Value>();
                    if( xs.Count < 100000 )
                        xs.Add( s.In( at ) );
                    return Value.Of( xs );
                case "remove":
                    // On a Map the input is the key to drop; otherwise only the first item that
                    // Value.Same matches is removed, and a value not found leaves the list as it
                    // was.
                    if( kind == PinKind.Map )
                    {
                        var m = was.Map ?? new GraphMap();
                        m.Remove( s.In( at ) );
                        return Value.Of( m );
                    }
                    var all = was.List ?? new List<Value>();
                    var what = s.In( at );
                    for( int i = 0; i < all.Count; i++ )
                        if( Value.Same( all[i], what ) )
                        {
                            all.RemoveAt( i );
                            break;
                        }
                    return Value.Of( all );
                case "put":
                    var map = was.Map ?? new GraphMap();
                    // The key comes from slot at and the value from at + 1, so put takes two
                    // inputs; when Set refuses, a problem is reported but the map is still
                    // returned.
                    if( !map.Set( s.In( at ), s.In( at + 1 ) ) )
                        s.Problem( "a map holds at most " + 100000 + " keys" );
                    return Value.Of( map );
            }
            // "set", and anything not listed above
            return Fit( kind, s.In( at ) );
        }

        /// <summary>
        /// An unset variable counts as its kind's empty value, so inc on an Int that holds nothing
        /// starts from Value.Empty(Int).
        /// </summary>
        private static Value Or( in Value v, PinKind kind ) => v.Held == Held.Nothing ? Value.Empty( kind ) : v;

        /// <summary>
        /// Only Int, Float and Text are converted: if an Int variable gets a Float back from
        /// Arith2, it stores Value.Of(v.Int); other kinds pass through unchanged.
        /// </summary>
        private static Value Fit( PinKind kind, in Value v )
        {
            switch( kind )
            {
                case PinKind.Int: return v.Held == Held.Int ? v : Value.Of( v.Int );
                case PinKind.Float: return v.Held == Held.Float ? v : Value.Of( v.Double );
                case PinKind.Text: return v.Held == Held.Text ? v : Value.Of( v.Text );
                default: return v;
            }
        }
    }
}
