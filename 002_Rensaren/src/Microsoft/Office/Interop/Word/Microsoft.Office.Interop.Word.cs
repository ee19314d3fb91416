#pragma warning disable 1591

namespace Microsoft.Office.Interop.Word
{
    using System;
    using System.Collections;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    
    /// <summary>
    /// Cancel is passed by reference; setting it to true keeps the document open. The two
    /// identifier strings name the type library scope and the full type name under which the
    /// runtime treats this local type as Word's own, so both must stay exact.
    /// </summary>
    [TypeIdentifierAttribute("00020905-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Word.ApplicationEvents4_DocumentBeforeCloseEventHandler")]
    public delegate void ApplicationEvents4_DocumentBeforeCloseEventHandler([MarshalAs(UnmanagedType.Interface)] [In()] Document Doc, [In()] [Out()] ref bool Cancel);
    
    /// <summary>
    /// The handler gets no arguments, so the event does not say which document changed.
    /// </summary>
    [TypeIdentifierAttribute("00020905-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Word.ApplicationEvents4_DocumentChangeEventHandler")]
    public delegate void ApplicationEvents4_DocumentChangeEventHandler();
    
    [TypeIdentifierAttribute("00020905-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Word.ApplicationEvents4_DocumentOpenEventHandler")]
    public delegate void ApplicationEvents4_DocumentOpenEventHandler([MarshalAs(UnmanagedType.Interface)] [In()] Document Doc);
    
    [TypeIdentifierAttribute("00020905-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Word.ApplicationEvents4_NewDocumentEventHandler")]
    public delegate void ApplicationEvents4_NewDocumentEventHandler([MarshalAs(UnmanagedType.Interface)] [In()] Document Doc);
    
    [TypeIdentifierAttribute("00020905-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Word.ApplicationEvents4_WindowActivateEventHandler")]
    public delegate void ApplicationEvents4_WindowActivateEventHandler([MarshalAs(UnmanagedType.Interface)] [In()] Document Doc, [MarshalAs(UnmanagedType.Interface)] [In()] Window Wn);
    
    /// <summary>
    /// ComImport with this Guid makes the interface a view of Word's COM object, and the Guid is
    /// the interface identity Word is asked for. With an empty TypeIdentifier the same Guid is the
    /// identity for type equivalence. Calls bind to members in declaration order, so the members
    /// must not be reordered.
    /// </summary>
    [ComImport()]
    [Guid("00020968-0000-0000-C000-000000000046")]
    [TypeIdentifierAttribute()]
    [DefaultMemberAttribute("Name")]
    public interface Bookmark
    {
        /// <summary>
        /// DispId 0 is the default member, which DefaultMemberAttribute also names.
        /// </summary>
        [DispId(0)]
        string Name
        {
            // COM interop supplies the body, and the name crosses as a COM BSTR string.
            [DispId(0)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

        /// <summary>
        /// Start and End are character positions within the bookmark's own story, so compare them
        /// only with positions that have the same StoryType.
        /// </summary>
        [DispId(3)]
        int Start
        {
            [DispId(3)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
            [DispId(3)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [param: In()]
            set;
        }

        [DispId(4)]
        int End
        {
            [DispId(4)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
            [DispId(4)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [param: In()]
            set;
        }

        [DispId(6)]
        WdStoryType StoryType
        {
            [DispId(6)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
        }

        /// <summary>
        /// This removes the bookmark only; the text it marks stays.
        /// </summary>
        [DispId(11)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void Delete();
    }
    
    [ComImport()]
    [Guid("00020967-0000-0000-C000-000000000046")]
    [TypeIdentifierAttribute()]
    [DefaultMemberAttribute("Item")]
    public interface Bookmarks : System.Collections.IEnumerable
    {
        /// <summary>
        /// DispId -4 is the standard enumerator member. The custom marshaler wraps Word's
        /// enumerator so that foreach works, and new hides IEnumerable's own GetEnumerator.
        /// </summary>
        [DispId(-4)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        new System.Collections.IEnumerator GetEnumerator();

        /// <summary>
        /// When true, enumeration also includes hidden bookmarks.
        /// </summary>
        [DispId(4)]
        bool ShowHidden
        {
            [DispId(4)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
            [DispId(4)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [param: In()]
            set;
        }

        /// <summary>
        /// Range is an optional VARIANT passed by reference. To leave it out, pass Type.Missing
        /// held in a variable.
        /// </summary>
        [DispId(5)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.Interface)]
        Bookmark Add([In()] [MarshalAs(UnmanagedType.BStr)] string Name, [Optional()] [In()] [MarshalAs(UnmanagedType.Struct)] ref object Range);
    }
    
    [ComImport()]
    [Guid("0002094E-0000-0000-C000-000000000046")]
    [TypeIdentifierAttribute()]
    [DefaultMemberAttribute("Range")]
    public interface Cell
    {
        [DispId(0)]
        Range Range
        {
            [DispId(0)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
    }
    
    [ComImport()]
    [Guid("0002094A-0000-0000-C000-000000000046")]
    [TypeIdentifierAttribute()]
    public interface Cells : System.Collections.IEnumerable
    {
        /// <summary>
        /// Word collections start at index 1.
        /// </summary>
        [DispId(0)]
        Cell this[[In()] int Index]
        {
            [DispId(0)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
    }
    
    [ComImport()]
    [Guid("0002093D-0000-0000-C000-000000000046")]
    [TypeIdentifierAttribute()]
    public interface Comment
    {
        /// <summary>
        /// Range is the comment's own text, Scope the document text it is attached to, and
        /// Reference the mark for the comment in that text.
        /// </summary>
        [DispId(1003)]
        Range Range
        {
            [DispId(1003)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        [DispId(1004)]
        Range Reference
        {
            [DispId(1004)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        [DispId(1005)]
        Range Scope
        {
            [DispId(1005)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
        
        /// <summary>
        /// Author has a setter, so the name on a comment can be changed after the comment is added.
        /// </summary>
        [DispId(1007)]
        string Author
        {
            [DispId(1007)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [DispId(1007)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [param: In()]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }
    }
    
    [ComImport()]
    [Guid("00020940-0000-0000-C000-000000000046")]
    [TypeIdentifierAttribute()]
    [DefaultMemberAttribute("Item")]
    public interface Comments : System.Collections.IEnumerable
    {
        [DispId(-4)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        new System.Collections.IEnumerator GetEnumerator();
        [DispId(2)]
        int Count
        {
            [DispId(2)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
        }

        /// <summary>
        /// Text is an optional VARIANT passed by reference, as in Bookmarks.Add.
        /// </summary>
        [DispId(4)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.Interface)]
        Comment Add([In()] [MarshalAs(UnmanagedType.Interface)] Range Range, [Optional()] [In()] [MarshalAs(UnmanagedType.Struct)] ref object Text);
    }
    
    [ComImport()]
    [Guid("0002096C-0000-0000-C000-000000000046")]
    [TypeIdentifierAttribute()]
    [DefaultMemberAttribute("Item")]
    public interface Documents : System.Collections.IEnumerable
    {
        [DispId(-4)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        new System.Collections.IEnumerator GetEnumerator();
        [DispId(2)]
        int Count
        {
            [DispId(2)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
        }
    }

    /// <summary>
    /// A plain List in a file that imports this namespace means this interface, while List&lt;T&gt;
    /// still means the generic class.
    /// </summary>
    [ComImport()]
    [Guid("00020992-0000-0000-C000-000000000046")]
    [TypeIdentifierAttribute()]
    public interface List
    {
        [DispId(1)]
        Range Range
        {
            [DispId(1)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
    }
    
    [ComImport()]
    [Guid("000209C0-0000-0000-C000-000000000046")]
    [TypeIdentifierAttribute()]
    public interface ListFormat
    {
        /// <summary>
        /// List levels count from 1.
        /// </summary>
        [DispId(68)]
        int ListLevelNumber
        {
            [DispId(68)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
            [DispId(68)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [param: In()]
            set;
        }

        [DispId(69)]
        List List
        {
            [DispId(69)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
        [DispId(74)]
        WdListType ListType
        {
            [DispId(74)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
        }

        /// <summary>
        /// NumberType is an optional VARIANT passed by reference and is left out with Type.Missing.
        /// </summary>
        [DispId(185)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void RemoveNumbers([Optional()] [In()] [MarshalAs(UnmanagedType.Struct)] ref object NumberType);
    }

    [ComImport()]
    [Guid("00020958-0000-0000-C000-000000000046")]
    [TypeIdentifierAttribute()]
    public interface Paragraphs : System.Collections.IEnumerable
    {
        [DispId(-4)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        new System.Collections.IEnumerator GetEnumerator();

        [DispId(2)]
        int Count
        {
            [DispId(2)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
        }
        /// <summary>
        /// The index starts at 1, as in every Word collection, so 0 is out of range.
        /// </summary>
        [DispId(0)]
        Paragraph this[[In()] int Index]
        {
            [DispId(0)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
    }
}
#pragma warning restore 1591
