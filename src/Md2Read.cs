/*
 * Holds the fixed header at the start of an MD2 file as seventeen ints, filled by copying raw
 * bytes in declaration order and exposed through read-only properties. Equality, ordering and
 * hashing all go through the same int array built by ToArray, so they agree field for field. The
 * overloads that take an IComparer or IEqualityComparer ignore it and give the same results as the
 * plain versions.
 */
using System;
using System.Collections;
using Microsoft.FSharp.Core;

public static partial class Md2Read{
    [Serializable]
    public struct Md2Header : IEquatable<Md2Header>, IStructuralEquatable, IComparable<Md2Header>, IComparable, IStructuralComparable{
        /// <summary>
        /// The fields are marshalled in declaration order. Adding, removing or reordering them
        /// changes which file bytes each field receives.
        /// </summary>
        internal int _magic;
        internal int _version;
        internal int _skinWidth;
        internal int _skinHeight;
        internal int _frameSize;
        internal int _numSkins;
        internal int _numVertices;
        internal int _numTexCoords;
        internal int _numTriangles;
        internal int _numGlCommands;
        internal int _numFrames;
        internal int _offsetSkins;
        internal int _offsetTexCoords;
        internal int _offsetTriangles;
        internal int _offsetFrames;
        internal int _offsetGlCommands;
        internal int _offsetEnd;
        public int magic{
            get{
                return this._magic;
            }
        }
        public int version{
            get{
                return this._version;
            }
        }
        public int skinWidth{
            get{
                return this._skinWidth;
            }
        }
        public int skinHeight{
            get{
                return this._skinHeight;
            }
        }
        public int frameSize{
            get{
                return this._frameSize;
            }
        }
        public int numSkins{
            get{
                return this._numSkins;
            }
        }
        public int numVertices{
            get{
                return this._numVertices;
            }
        }
        public int numTexCoords{
            get{
                return this._numTexCoords;
            }
        }
        public int numTriangles{
            get{
                return this._numTriangles;
            }
        }
        public int numGlCommands{
            get{
                return this._numGlCommands;
            }
        }
        public int numFrames{
            get{
                return this._numFrames;
            }
        }
        public int offsetSkins{
            get{
                return this._offsetSkins;
            }
        }
        public int offsetTexCoords{
            get{
                return this._offsetTexCoords;
            }
        }
        public int offsetTriangles{
            get{
                return this._offsetTriangles;
            }
        }
        public int offsetFrames{
            get{
                return this._offsetFrames;
            }
        }
        public int offsetGlCommands{
            get{
                return this._offsetGlCommands;
            }
        }
        public int offsetEnd{
            get{
                return this._offsetEnd;
            }
        }
        /// <summary>
        /// Lists every field in declaration order. Comparison, equality and the hash all depend on
        /// this order and on it including all seventeen fields.
        /// </summary>
        private int[] ToArray(){
            return new int[]{
                this._magic, this._version, this._skinWidth, this._skinHeight, this._frameSize, this._numSkins,
                this._numVertices, this._numTexCoords, this._numTriangles, this._numGlCommands, this._numFrames,
                this._offsetSkins, this._offsetTexCoords, this._offsetTriangles, this._offsetFrames,
                this._offsetGlCommands, this._offsetEnd
            };
        }
        /// <summary>
        /// Compares lexicographically, so the first differing field decides. Headers with equal
        /// magic but versions 7 and 8 give -1.
        /// </summary>
        public int CompareTo(Md2Header obj){
            int[] a = this.ToArray();
            int[] b = obj.ToArray();
            for(int i = 0; i < a.Length; i++){
                if(a[i] < b[i]){
                    return -1;
                }
                if(a[i] > b[i]){
                    return 1;
                }
            }
            return 0;
        }
        /// <summary>
        /// Unboxes obj, so an object that is not a header throws, and so does null.
        /// </summary>
        public int CompareTo(object obj){
            return this.CompareTo((Md2Header)obj);
        }
        public int CompareTo(object obj, IComparer comp){
            return this.CompareTo((Md2Header)obj);
        }
        public int GetHashCode(IEqualityComparer comp){
            int[] fields = this.ToArray();
            int a = 0;
            // Folds the fields from last to first. Each step adds the field, a fixed constant, and
            // the running value shifted left by six and right by two, all in int arithmetic.
            for(int i = fields.Length - 1; i >= 0; i--){
                a = -1640531527 + (fields[i] + ((a << 6) + (a >> 2)));
            }
            return a;
        }
        public override int GetHashCode(){
            // The comparer is not consulted, so this returns the same value as the overload above.
            return this.GetHashCode(LanguagePrimitives.GenericEqualityComparer);
        }
        public bool Equals(object obj, IEqualityComparer comp){
            // Objects that are not headers, including null, are never equal to one.
            if(obj is Md2Header){
                return this.Equals((Md2Header)obj);
            }
            else{
                return false;
            }
        }
        /// <summary>
        /// Equal only when all seventeen fields match, which also means equal headers hash alike.
        /// </summary>
        public bool Equals(Md2Header obj){
            int[] a = this.ToArray();
            int[] b = obj.ToArray();
            for(int i = 0; i < a.Length; i++){
                if(a[i] != b[i]){
                    return false;
                }
            }
            return true;
        }
        public override bool Equals(object obj){
            if(obj is Md2Header){
                Md2Header a = (Md2Header)obj;
                return this.Equals(a);
            }
            else{
                return false;
            }
        }
    }
}
