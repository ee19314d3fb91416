/*
 * Declares local COM interop views of Word's application, documents, text ranges, paragraphs,
 * lists, comments, revisions, windows and undo records, each tagged so the runtime treats it as
 * Word's own type. Each property getter or method has no body; the runtime turns each call into a
 * COM call on Word's object, keyed by its DispId. Navigation runs through getters: Application
 * gives Documents and the active document, a Document gives Range, Paragraphs, Comments, Revisions
 * and Windows, and most of these lead to Range. Word's application events come in through the
 * source interface ApplicationEvents4; the ApplicationEvents4_Event interface and the delegates at
 * the top turn them into .NET events on Application. The enums each name one or two values, set to
 * Word's own numbers. Warning 1591, the missing XML documentation warning, is off for this file's
 * public types and restored at its end.
 */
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
    
    /// <summary>
    /// Doc arrives as a COM interface pointer and is used through the Document interface declared
    /// below. No Cancel argument is passed, so a handler cannot stop the open.
    /// </summary>
    [TypeIdentifierAttribute("00020905-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Word.ApplicationEvents4_DocumentOpenEventHandler")]
    public delegate void ApplicationEvents4_DocumentOpenEventHandler([MarshalAs(UnmanagedType.Interface)] [In()] Document Doc);
    
    /// <summary>
    /// Has the same signature as the open handler, one Document in. Only the DispId each maps to in
    /// ApplicationEvents4 keeps the two events apart.
    /// </summary>
    [TypeIdentifierAttribute("00020905-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Word.ApplicationEvents4_NewDocumentEventHandler")]
    public delegate void ApplicationEvents4_NewDocumentEventHandler([MarshalAs(UnmanagedType.Interface)] [In()] Document Doc);
    
    /// <summary>
    /// Both arguments are marshalled as interfaces, document first and window second. Wn.Document
    /// also leads back to a Document.
    /// </summary>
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
            // The getter and setter share DispId 3 with the property itself, as the get and put
            // halves of one dispatch member.
            [DispId(3)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
            // Setting Start moves where the bookmark begins. In marks the new value as passed to
            // Word only.
            [DispId(3)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [param: In()]
            set;
        }

        /// <summary>
        /// End is the position just after the bookmark's last character, so End minus Start is its
        /// length. For example, Start 10 and End 15 cover five characters, and Start equal to End
        /// is an empty bookmark at one point.
        /// </summary>
        [DispId(4)]
        int End
        {
            // Read before Start is changed, End still holds its old value; set the two in an order
            // that keeps Start no greater than End.
            [DispId(4)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
            // Writing End extends or shortens the bookmark without touching the text.
            [DispId(4)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [param: In()]
            set;
        }

        /// <summary>
        /// WdStoryType names only wdMainTextStory, so a bookmark in any other story reads as an
        /// unnamed enum value.
        /// </summary>
        [DispId(6)]
        WdStoryType StoryType
        {
            // Bookmark uses DispId 6 for StoryType while Range uses 7. Each interface numbers its
            // own members, so ids cannot be copied from one interface to another.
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
    
    /// <summary>
    /// The bookmarks of one document, reached through Document.Bookmarks. Its entries are walked
    /// with foreach through the enumerator below, each yielded as an object that must be cast to
    /// Bookmark.
    /// </summary>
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
            // Reads whether hidden bookmarks are currently part of the collection's enumeration.
            [DispId(4)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
            // Setting it changes Word's collection object itself, so the change affects later code
            // that enumerates the same collection.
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
    
    /// <summary>
    /// A table cell. DefaultMemberAttribute names Range, so a late-bound call with no member name
    /// reaches the cell's range.
    /// </summary>
    [ComImport()]
    [Guid("0002094E-0000-0000-C000-000000000046")]
    [TypeIdentifierAttribute()]
    [DefaultMemberAttribute("Range")]
    public interface Cell
    {
        /// <summary>
        /// DispId 0 makes Range the dispatch default of a cell, matching the attribute above.
        /// </summary>
        [DispId(0)]
        Range Range
        {
            // Text read through this range ends with Word's end-of-cell marker characters, so trim
            // them before comparing cell text with plain strings.
            [DispId(0)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
    }
    
    /// <summary>
    /// A collection of cells, fetched one at a time through the indexer below.
    /// </summary>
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
            // Index 1 is the first cell, so a loop runs from 1 to the last cell inclusive. An
            // index outside that range makes Word return a failure, which reaches .NET as an
            // exception.
            [DispId(0)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
    }
    
    /// <summary>
    /// One comment in a document. Its three Range getters return different ranges, and Author can
    /// be both read and written.
    /// </summary>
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
            // Writing to this range's Text edits the comment's body and leaves the document text
            // alone.
            [DispId(1003)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        [DispId(1004)]
        Range Reference
        {
            // The range returned here holds the reference mark itself and none of the comment's
            // words.
            [DispId(1004)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        /// <summary>
        /// Scope can be empty, with Start equal to End, when the comment was attached at a single
        /// point.
        /// </summary>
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
            // Returned as a BStr and marshalled to a .NET string.
            [DispId(1007)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            // The new name crosses to Word once, as a BStr; nothing is copied back.
            [DispId(1007)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [param: In()]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }
    }
    
    /// <summary>
    /// All comments in one document, from Document.Comments. Count and the enumerator read the same
    /// set.
    /// </summary>
    [ComImport()]
    [Guid("00020940-0000-0000-C000-000000000046")]
    [TypeIdentifierAttribute()]
    [DefaultMemberAttribute("Item")]
    public interface Comments : System.Collections.IEnumerable
    {
        /// <summary>
        /// Uses the same marshaler as Bookmarks, so each item comes out as an object that needs a
        /// cast to Comment.
        /// </summary>
        [DispId(-4)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        new System.Collections.IEnumerator GetEnumerator();
        /// <summary>
        /// Word counts when the property is read, so reading it after an Add gives the new total.
        /// </summary>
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
    
    /// <summary>
    /// The documents open in Word, from _Application.Documents.
    /// </summary>
    [ComImport()]
    [Guid("0002096C-0000-0000-C000-000000000046")]
    [TypeIdentifierAttribute()]
    [DefaultMemberAttribute("Item")]
    public interface Documents : System.Collections.IEnumerable
    {
        /// <summary>
        /// Yields each open document as an object to cast to Document.
        /// </summary>
        [DispId(-4)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        new System.Collections.IEnumerator GetEnumerator();
        /// <summary>
        /// A Count of 0 is the guard the ActiveDocument getter on _Application depends on.
        /// </summary>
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
        /// <summary>
        /// The Range of the whole list this interface stands for, reached from a paragraph's range
        /// through ListFormat.List.
        /// </summary>
        [DispId(1)]
        Range Range
        {
            [DispId(1)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
    }
    
    /// <summary>
    /// The list formatting of one range. Reading it shows whether and how the text is numbered, and
    /// RemoveNumbers takes the numbering off.
    /// </summary>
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
            // Writing a level moves the range's list items to it; for example, writing 2 on an
            // item at level 1 makes it a second-level item.
            [DispId(68)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [param: In()]
            set;
        }

        /// <summary>
        /// Returned as an interface pointer and seen through List, whose Range spans the whole
        /// list, not only this range.
        /// </summary>
        [DispId(69)]
        List List
        {
            [DispId(69)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
        /// <summary>
        /// Compare with WdListType.wdListNoNumbering, 0, the only value named here, to tell plain
        /// paragraphs from list items.
        /// </summary>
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

    /// <summary>
    /// The paragraphs of a document, reached by foreach or by the 1-based indexer.
    /// </summary>
    [ComImport()]
    [Guid("00020958-0000-0000-C000-000000000046")]
    [TypeIdentifierAttribute()]
    public interface Paragraphs : System.Collections.IEnumerable
    {
        /// <summary>
        /// Hands out each paragraph as an object to cast to Paragraph.
        /// </summary>
        [DispId(-4)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        new System.Collections.IEnumerator GetEnumerator();

        /// <summary>
        /// With the 1-based indexer, valid indexes run from 1 to Count; for example, 1 to 3 when
        /// Count is 3.
        /// </summary>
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
            // Each read is a separate call into Word and returns an interface to the paragraph at
            // that index.
            [DispId(0)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
    }

    /// <summary>
    /// The source interface Word raises its application events through; each DispId names one event.
    /// </summary>
    [ComImport()]
    [Guid("00020A01-0000-0000-C000-000000000046")]
    [InterfaceTypeAttribute(ComInterfaceType.InterfaceIsIDispatch)]
    [TypeIdentifierAttribute()]
    public interface ApplicationEvents4
    {
        /// <summary>
        /// .NET never calls these methods. They describe the dispatch calls Word makes, matched by
        /// DispId, and the event interface below routes each call to its handlers.
        /// </summary>
        [DispId(3)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void DocumentChange();

        /// <summary>
        /// DispId 4 carries the opened document, passed in only.
        /// </summary>
        [DispId(4)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void DocumentOpen([In()] [MarshalAs(UnmanagedType.Interface)] Document Doc);

        /// <summary>
        /// Cancel is both In and Out, so the value the handler leaves in it goes back to Word after
        /// the call.
        /// </summary>
        [DispId(6)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void DocumentBeforeClose([In()] [MarshalAs(UnmanagedType.Interface)] Document Doc, [In()] [Out()] ref bool Cancel);

        /// <summary>
        /// Has the same shape as DocumentOpen; its DispId 9 is what tells the two events apart.
        /// </summary>
        [DispId(9)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void NewDocument([In()] [MarshalAs(UnmanagedType.Interface)] Document Doc);

        /// <summary>
        /// The two interface arguments come in the same order as the delegate's parameters,
        /// document and then window.
        /// </summary>
        [DispId(10)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void WindowActivate([In()] [MarshalAs(UnmanagedType.Interface)] Document Doc, [In()] [MarshalAs(UnmanagedType.Interface)] Window Wn);
    }

    /// <summary>
    /// The events as .NET sees them. Adding a handler connects to Word's event source, so handlers
    /// run on Word's main thread.
    /// </summary>
    [ComEventInterface(typeof(ApplicationEvents4), typeof(ApplicationEvents4))]
    [TypeIdentifierAttribute("00020905-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Word.ApplicationEvents4_Event")]
    public interface ApplicationEvents4_Event
    {
        /// <summary>
        /// ComEventInterface supplies the add and remove logic. Adding a handler connects a sink to
        /// Word's event source, and removing it disconnects that sink again.
        /// </summary>
        event ApplicationEvents4_DocumentChangeEventHandler DocumentChange;

        /// <summary>
        /// Handlers get the Document that Word passes with DispId 4.
        /// </summary>
        event ApplicationEvents4_DocumentOpenEventHandler DocumentOpen;

        /// <summary>
        /// A handler that leaves Cancel false lets the close go ahead.
        /// </summary>
        event ApplicationEvents4_DocumentBeforeCloseEventHandler DocumentBeforeClose;

        /// <summary>
        /// Handlers get the new Document routed from DispId 9.
        /// </summary>
        event ApplicationEvents4_NewDocumentEventHandler NewDocument;

        /// <summary>
        /// Handlers get both the Document and the Window being activated.
        /// </summary>
        event ApplicationEvents4_WindowActivateEventHandler WindowActivate;
    }

    /// <summary>
    /// The application's members. Application below carries the same Guid and adds the events, so
    /// both views reach the same COM interface.
    /// </summary>
    [ComImport()]
    [Guid("00020970-0000-0000-C000-000000000046")]
    [TypeIdentifierAttribute()]
    public interface _Application
    {
        /// <summary>
        /// The way in to the open documents; Count and the enumerator are declared on Documents.
        /// </summary>
        [DispId(6)]
        Documents Documents
        {
            [DispId(6)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        /// <summary>
        /// Throws when no document is open, so callers check Documents.Count first.
        /// </summary>
        [DispId(3)]
        Document ActiveDocument
        {
            [DispId(3)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        /// <summary>
        /// The window that has focus in Word. Its Selection gives the cursor or the selected text
        /// there.
        /// </summary>
        [DispId(4)]
        Window ActiveWindow
        {
            [DispId(4)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        /// <summary>
        /// Setting it false stops Word redrawing until it is set true again. A caller that turns it
        /// off must turn it back on, including when a later step fails.
        /// </summary>
        [DispId(26)]
        bool ScreenUpdating
        {
            [DispId(26)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
            [DispId(26)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [param: In()]
            set;
        }

        /// <summary>
        /// The name Word signs revisions and comments with.
        /// </summary>
        [DispId(52)]
        string UserName
        {
            [DispId(52)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [DispId(52)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [param: In()]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        /// <summary>
        /// The initials that go with UserName. Both are BStr strings read from and written to Word.
        /// </summary>
        [DispId(53)]
        string UserInitials
        {
            [DispId(53)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [DispId(53)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [param: In()]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        /// <summary>
        /// Its members are read late-bound, since they vary between Word versions.
        /// </summary>
        [DispId(93)]
        Options Options
        {
            [DispId(93)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        /// <summary>
        /// While true, Word detects the language of text as it is typed. Range.LanguageID sets a
        /// language explicitly.
        /// </summary>
        [DispId(58)]
        bool CheckLanguage
        {
            [DispId(58)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
            [DispId(58)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [param: In()]
            set;
        }

        /// <summary>
        /// Gives the object that groups several edits into one undo step; the start and end calls
        /// are on UndoRecord.
        /// </summary>
        [DispId(484)]
        UndoRecord UndoRecord
        {
            [DispId(484)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
    }

    /// <summary>
    /// The coclass view: the application's members and its events on one type.
    /// </summary>
    [ComImport()]
    [Guid("00020970-0000-0000-C000-000000000046")]
    [TypeIdentifierAttribute()]
    public interface Application : _Application, ApplicationEvents4_Event
    {
    }

    /// <summary>
    /// The coclass view of Word's _Document, with the members the add-in calls.
    /// </summary>
    [ComImport()]
    [Guid("0002096B-0000-0000-C000-000000000046")]
    [TypeIdentifierAttribute()]
    [DefaultMemberAttribute("Name")]
    public interface Document
    {
        /// <summary>
        /// The file name without its folder. Path holds the folder, and FullName joins the two, so
        /// for an unsaved document, with Path empty, FullName is just the name.
        /// </summary>
        [DispId(0)]
        string Name
        {
            [DispId(0)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

        /// <summary>
        /// Leads back to the owning application, for example to reach UndoRecord or Options from a
        /// document an event handler received.
        /// </summary>
        [DispId(1000)]
        Application Application
        {
            [DispId(1000)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        [DispId(4)]
        Bookmarks Bookmarks
        {
            [DispId(4)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        /// <summary>
        /// Only Count and enumeration are declared for tables, so each table comes out as an
        /// object.
        /// </summary>
        [DispId(6)]
        Tables Tables
        {
            [DispId(6)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        [DispId(8)]
        Comments Comments
        {
            [DispId(8)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        /// <summary>
        /// Enumerates as objects to cast to Window, each with its own View settings.
        /// </summary>
        [DispId(34)]
        Windows Windows
        {
            [DispId(34)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        /// <summary>
        /// Can differ from _Application.ActiveWindow while this document is not the one in front.
        /// </summary>
        [DispId(42)]
        Window ActiveWindow
        {
            [DispId(42)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        [DispId(75)]
        Paragraphs Paragraphs
        {
            [DispId(75)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        /// <summary>
        /// Empty for a document that was never saved.
        /// </summary>
        [DispId(80)]
        string Path
        {
            [DispId(80)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

        /// <summary>
        /// Folder and file name together, or only the name when Path is empty.
        /// </summary>
        [DispId(81)]
        string FullName
        {
            [DispId(81)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

        /// <summary>
        /// While true, text written through Range.Text and other edits are stored as revisions in
        /// Revisions, not applied outright.
        /// </summary>
        [DispId(38)]
        bool TrackRevisions
        {
            [DispId(38)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
            [DispId(38)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [param: In()]
            set;
        }

        /// <summary>
        /// Compare with wdAllowOnlyRevisions, 0, the one value named here; under that protection
        /// TrackRevisions cannot be switched off.
        /// </summary>
        [DispId(25)]
        WdProtectionType ProtectionType
        {
            [DispId(25)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
        }

        /// <summary>
        /// All tracked changes in the document; Range.Revisions gives only those inside one range.
        /// </summary>
        [DispId(151)]
        Revisions Revisions
        {
            [DispId(151)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        /// <summary>
        /// Read-only in this interface; nothing here can set it.
        /// </summary>
        [DispId(312)]
        bool RemovePersonalInformation
        {
            [DispId(312)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
        }

        /// <summary>
        /// Brings this document's window to the front, which makes it the application's
        /// ActiveDocument.
        /// </summary>
        [DispId(119)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void Activate();

        /// <summary>
        /// Times is an optional VARIANT passed by reference; one call may undo a whole custom undo record.
        /// </summary>
        [DispId(115)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        bool Undo([Optional()] [In()] [MarshalAs(UnmanagedType.Struct)] ref object Times);

        /// <summary>
        /// Start and End are optional VARIANTs passed by reference, character positions in the main text.
        /// </summary>
        [DispId(2000)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.Interface)]
        Range Range([Optional()] [In()] [MarshalAs(UnmanagedType.Struct)] ref object Start, [Optional()] [In()] [MarshalAs(UnmanagedType.Struct)] ref object End);

        /// <summary>
        /// WdExportFormat names only wdExportFormatPDF, 17, so passing it writes a PDF to
        /// OutputFileName.
        /// </summary>
        [DispId(553)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void ExportAsFixedFormat([In()] [MarshalAs(UnmanagedType.BStr)] string OutputFileName, [In()] WdExportFormat ExportFormat);
    }

    /// <summary>
    /// One paragraph. DefaultMemberAttribute points at Range, which DispId 0 also marks as the
    /// default.
    /// </summary>
    [ComImport()]
    [Guid("00020957-0000-0000-C000-000000000046")]
    [TypeIdentifierAttribute()]
    [DefaultMemberAttribute("Range")]
    public interface Paragraph
    {
        /// <summary>
        /// For example, a paragraph reading Hello gives a Text of six characters, the last being
        /// the paragraph mark.
        /// </summary>
        [DispId(0)]
        Range Range
        {
            [DispId(0)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        /// <summary>
        /// A Style when read; a WdBuiltinStyle number or a style name may be written.
        /// </summary>
        [DispId(100)]
        object Style
        {
            [DispId(100)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [return: MarshalAs(UnmanagedType.Struct)]
            get;
            // Write an int such as a WdBuiltinStyle number, or a style name as a string. Struct
            // marshalling wraps either one in a VARIANT.
            [DispId(100)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [param: In()]
            [param: MarshalAs(UnmanagedType.Struct)]
            set;
        }

        /// <summary>
        /// Declared as int, so a Word alignment constant is passed as its number.
        /// </summary>
        [DispId(101)]
        int Alignment
        {
            [DispId(101)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
            [DispId(101)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [param: In()]
            set;
        }

        [DispId(103)]
        float FirstLineIndent
        {
            [DispId(103)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
            [DispId(103)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [param: In()]
            set;
        }

        /// <summary>
        /// In points from the left margin.
        /// </summary>
        [DispId(104)]
        float LeftIndent
        {
            [DispId(104)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
            [DispId(104)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [param: In()]
            set;
        }

        /// <summary>
        /// In points, but how Word reads it depends on LineSpacingRule, so set the rule together
        /// with the size.
        /// </summary>
        [DispId(105)]
        float LineSpacing
        {
            [DispId(105)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
            [DispId(105)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [param: In()]
            set;
        }

        /// <summary>
        /// Declared as int. The rule decides whether LineSpacing is an exact size, a minimum or a
        /// multiple.
        /// </summary>
        [DispId(106)]
        int LineSpacingRule
        {
            [DispId(106)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
            [DispId(106)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [param: In()]
            set;
        }

        /// <summary>
        /// Points of space above the paragraph; for example, 12 adds one line of 12-point text.
        /// </summary>
        [DispId(107)]
        float SpaceBefore
        {
            [DispId(107)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
            [DispId(107)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [param: In()]
            set;
        }

        /// <summary>
        /// Points of space below the paragraph.
        /// </summary>
        [DispId(108)]
        float SpaceAfter
        {
            [DispId(108)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
            [DispId(108)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [param: In()]
            set;
        }

        /// <summary>
        /// Read-only here. Compare with wdOutlineLevelBodyText to tell headings from body text.
        /// </summary>
        [DispId(202)]
        WdOutlineLevel OutlineLevel
        {
            [DispId(202)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
        }
    }

    /// <summary>
    /// A span of characters in one story, the type most other interfaces here return. Each member
    /// read asks Word again, so values reflect edits made after the range was obtained.
    /// </summary>
    [ComImport()]
    [Guid("0002095E-0000-0000-C000-000000000046")]
    [TypeIdentifierAttribute()]
    public interface Range
    {
        /// <summary>
        /// Includes the paragraph mark of a whole paragraph and the comment reference marks.
        /// </summary>
        [DispId(0)]
        string Text
        {
            [DispId(0)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            // Assigning replaces everything in the range. With TrackRevisions on, the old text
            // becomes a deletion and the new text an insertion.
            [DispId(0)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [param: In()]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        /// <summary>
        /// Read-only in this view, unlike Bookmark's Start. End minus Start gives the length; for
        /// example, 4 to 9 is five characters.
        /// </summary>
        [DispId(3)]
        int Start
        {
            [DispId(3)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
        }

        [DispId(4)]
        int End
        {
            [DispId(4)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
        }

        /// <summary>
        /// The range's font settings; Name and Size are declared on Font.
        /// </summary>
        [DispId(5)]
        Font Font
        {
            [DispId(5)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        [DispId(7)]
        WdStoryType StoryType
        {
            [DispId(7)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
        }

        /// <summary>
        /// -1 for on, 0 for off, 9999999 where the range mixes both.
        /// </summary>
        [DispId(130)]
        int Bold
        {
            // A test for bold throughout must check -1, while a non-zero test also counts the
            // mixed value as bold.
            [DispId(130)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
            [DispId(130)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [param: In()]
            set;
        }

        /// <summary>
        /// Takes the same three values as Bold: -1, 0 and the mixed value.
        /// </summary>
        [DispId(131)]
        int Italic
        {
            [DispId(131)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
            [DispId(131)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [param: In()]
            set;
        }

        /// <summary>
        /// 0 is no underline; any other value is an underline style.
        /// </summary>
        [DispId(139)]
        int Underline
        {
            [DispId(139)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
            [DispId(139)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [param: In()]
            set;
        }

        /// <summary>
        /// Only the revisions that fall inside this range.
        /// </summary>
        [DispId(150)]
        Revisions Revisions
        {
            [DispId(150)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        /// <summary>
        /// The numeric language identifier of the text. Setting it marks which language proofing
        /// uses for the range.
        /// </summary>
        [DispId(153)]
        int LanguageID
        {
            [DispId(153)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
            [DispId(153)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [param: In()]
            set;
        }

        [DispId(68)]
        ListFormat ListFormat
        {
            [DispId(68)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        /// <summary>
        /// Its settings decide what Text returns, so changing IncludeHiddenText or
        /// IncludeFieldCodes makes the same range read differently.
        /// </summary>
        [DispId(310)]
        TextRetrievalMode TextRetrievalMode
        {
            [DispId(310)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        /// <summary>
        /// Information is a parameterized property; the indexer stands for it.
        /// </summary>
        [DispId(313)]
        [IndexerName("Information")]
        object this[[In()] WdInformation Type]
        {
            // The result comes back as a VARIANT; for wdWithInTable it holds a bool, so cast the
            // object before testing it.
            [DispId(313)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [return: MarshalAs(UnmanagedType.Struct)]
            get;
        }
    }

    /// <summary>
    /// The current selection or cursor in a window. Start equal to End means an insertion point
    /// with nothing selected.
    /// </summary>
    [ComImport()]
    [Guid("00020975-0000-0000-C000-000000000046")]
    [TypeIdentifierAttribute()]
    public interface Selection
    {
        [DispId(3)]
        int Start
        {
            [DispId(3)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
        }

        [DispId(4)]
        int End
        {
            [DispId(4)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
        }

        /// <summary>
        /// Check it before comparing Start and End with main-text ranges, since a cursor in a
        /// header is counted within its own story.
        /// </summary>
        [DispId(6)]
        WdStoryType StoryType
        {
            [DispId(6)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
        }

        /// <summary>
        /// A Range over the same span, giving Text, Font and the other Range members that Selection
        /// does not declare here.
        /// </summary>
        [DispId(400)]
        Range Range
        {
            [DispId(400)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
    }

    /// <summary>
    /// One window: it leads back to its document and gives that window's selection and view.
    /// </summary>
    [ComImport()]
    [Guid("00020962-0000-0000-C000-000000000046")]
    [TypeIdentifierAttribute()]
    public interface Window
    {
        [DispId(2)]
        Document Document
        {
            [DispId(2)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        [DispId(4)]
        Selection Selection
        {
            [DispId(4)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        /// <summary>
        /// Display settings for this window only; another window on the same document keeps its
        /// own.
        /// </summary>
        [DispId(12)]
        View View
        {
            [DispId(12)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        /// <summary>
        /// Brings this window to the front, the window-level counterpart of Document.Activate.
        /// </summary>
        [DispId(100)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void Activate();
    }

    [ComImport()]
    [Guid("00020961-0000-0000-C000-000000000046")]
    [TypeIdentifierAttribute()]
    [DefaultMemberAttribute("Item")]
    public interface Windows : System.Collections.IEnumerable
    {
        /// <summary>
        /// Each item is an object to cast to Window.
        /// </summary>
        [DispId(-4)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        new System.Collections.IEnumerator GetEnumerator();
    }

    /// <summary>
    /// How revisions and comments are shown in one window. These settings change what is displayed,
    /// not the stored text.
    /// </summary>
    [ComImport()]
    [Guid("00020965-0000-0000-C000-000000000046")]
    [TypeIdentifierAttribute()]
    public interface View
    {
        /// <summary>
        /// Shows or hides all markup in this window at once.
        /// </summary>
        [DispId(31)]
        bool ShowRevisionsAndComments
        {
            [DispId(31)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
            [DispId(31)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [param: In()]
            set;
        }

        /// <summary>
        /// Final shows the text with the changes made; Original shows it as it was before them.
        /// </summary>
        [DispId(32)]
        WdRevisionsView RevisionsView
        {
            [DispId(32)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
            [DispId(32)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [param: In()]
            set;
        }

        /// <summary>
        /// Shows or hides insertions and deletions separately from comments.
        /// </summary>
        [DispId(39)]
        bool ShowInsertionsAndDeletions
        {
            [DispId(39)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
            [DispId(39)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [param: In()]
            set;
        }

        /// <summary>
        /// Shows or hides comments separately from insertions and deletions.
        /// </summary>
        [DispId(38)]
        bool ShowComments
        {
            [DispId(38)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
            [DispId(38)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [param: In()]
            set;
        }

        /// <summary>
        /// wdInlineRevisions, 1, and wdMixedRevisions, 2, are the two named modes; any other mode
        /// comes back as an unnamed number.
        /// </summary>
        [DispId(40)]
        WdRevisionsMode MarkupMode
        {
            [DispId(40)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
            [DispId(40)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [param: In()]
            set;
        }

        /// <summary>
        /// Hiding a reviewer hides that author's changes from the view and from what it reads.
        /// </summary>
        [DispId(41)]
        Reviewers Reviewers
        {
            [DispId(41)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
    }

    /// <summary>
    /// The reviewers known to a window's view, enumerated as objects to cast to Reviewer.
    /// </summary>
    [ComImport()]
    [Guid("000209D1-0000-0000-C000-000000000046")]
    [TypeIdentifierAttribute()]
    [DefaultMemberAttribute("Item")]
    public interface Reviewers : System.Collections.IEnumerable
    {
        [DispId(-4)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        new System.Collections.IEnumerator GetEnumerator();
    }

    [ComImport()]
    [Guid("000209D2-0000-0000-C000-000000000046")]
    [TypeIdentifierAttribute()]
    public interface Reviewer
    {
        /// <summary>
        /// Setting it false hides this reviewer's changes, and setting it true shows them again.
        /// </summary>
        [DispId(1)]
        bool Visible
        {
            [DispId(1)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
            [DispId(1)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [param: In()]
            set;
        }
    }

    [ComImport()]
    [Guid("00020980-0000-0000-C000-000000000046")]
    [TypeIdentifierAttribute()]
    [DefaultMemberAttribute("Item")]
    public interface Revisions : System.Collections.IEnumerable
    {
        [DispId(-4)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        new System.Collections.IEnumerator GetEnumerator();

        /// <summary>
        /// Zero means no tracked changes in the collection it came from, whether a document or a
        /// range.
        /// </summary>
        [DispId(2)]
        int Count
        {
            [DispId(2)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
        }
    }

    /// <summary>
    /// One tracked change: who made it, what kind it is, where it lies, and a way to reject it.
    /// </summary>
    [ComImport()]
    [Guid("00020981-0000-0000-C000-000000000046")]
    [TypeIdentifierAttribute()]
    public interface Revision
    {
        [DispId(1002)]
        string Author
        {
            [DispId(1002)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

        /// <summary>
        /// Only the move types 14 and 15 are named, so other kinds, such as plain insertions and
        /// deletions, arrive as unnamed values.
        /// </summary>
        [DispId(1004)]
        WdRevisionType Type
        {
            [DispId(1004)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
        }

        /// <summary>
        /// The text the change covers. For a deletion, this is the deleted text still held in the
        /// document.
        /// </summary>
        [DispId(1005)]
        Range Range
        {
            [DispId(1005)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        /// <summary>
        /// What a formatting revision changed, in Word's words, such as "Formatted: Font: Bold".
        /// </summary>
        [DispId(1011)]
        string FormatDescription
        {
            [DispId(1011)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

        /// <summary>
        /// Takes the change back: an insertion's text goes, a deletion's text stays.
        /// </summary>
        [DispId(102)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void Reject();
    }

    [ComImport()]
    [Guid("0002094D-0000-0000-C000-000000000046")]
    [TypeIdentifierAttribute()]
    [DefaultMemberAttribute("Item")]
    public interface Tables : System.Collections.IEnumerable
    {
        [DispId(-4)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        new System.Collections.IEnumerator GetEnumerator();

        /// <summary>
        /// Zero when the document has no table.
        /// </summary>
        [DispId(2)]
        int Count
        {
            [DispId(2)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
        }
    }

    /// <summary>
    /// Every option the add-in touches is read and written late-bound by name, so none is declared here.
    /// </summary>
    [ComImport()]
    [Guid("000209B7-0000-0000-C000-000000000046")]
    [TypeIdentifierAttribute()]
    public interface Options
    {
    }

    /// <summary>
    /// Groups edits into one undo entry: StartCustomRecord, then the edits, then EndCustomRecord.
    /// After that, Document.Undo can take all of them back in one step.
    /// </summary>
    [ComImport()]
    [Guid("E598E358-2852-42D4-8775-160BD91B7244")]
    [TypeIdentifierAttribute()]
    public interface UndoRecord
    {
        /// <summary>
        /// Word keeps one custom record at a time, whichever add-in started it.
        /// </summary>
        [DispId(6)]
        bool IsRecordingCustomRecord
        {
            // Read it before StartCustomRecord to learn whether a record is already open.
            [DispId(6)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
        }

        /// <summary>
        /// Name labels the undo entry. Each StartCustomRecord needs a matching EndCustomRecord, or
        /// the edits that follow keep joining the same entry.
        /// </summary>
        [DispId(1)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void StartCustomRecord([Optional()] [In()] [MarshalAs(UnmanagedType.BStr)] [DefaultParameterValue("")] string Name);

        /// <summary>
        /// Closes the record so that later edits get undo entries of their own.
        /// </summary>
        [DispId(2)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void EndCustomRecord();
    }

    /// <summary>
    /// Controls what Range.Text returns for the range it came from.
    /// </summary>
    [ComImport()]
    [Guid("00020939-0000-0000-C000-000000000046")]
    [TypeIdentifierAttribute()]
    public interface TextRetrievalMode
    {
        /// <summary>
        /// While false, text formatted as hidden is left out of Text.
        /// </summary>
        [DispId(3)]
        bool IncludeHiddenText
        {
            [DispId(3)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
            [DispId(3)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [param: In()]
            set;
        }

        /// <summary>
        /// While true, fields read as their codes, not their results.
        /// </summary>
        [DispId(4)]
        bool IncludeFieldCodes
        {
            [DispId(4)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
            [DispId(4)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [param: In()]
            set;
        }
    }

    [ComImport()]
    [Guid("00020952-0000-0000-C000-000000000046")]
    [TypeIdentifierAttribute()]
    public interface Font
    {
        /// <summary>
        /// In points, and declared as float because sizes can be fractional, such as 10.5.
        /// </summary>
        [DispId(141)]
        float Size
        {
            [DispId(141)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
            [DispId(141)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [param: In()]
            set;
        }

        /// <summary>
        /// The typeface name as Word lists it, passed as a BStr both ways.
        /// </summary>
        [DispId(142)]
        string Name
        {
            [DispId(142)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [DispId(142)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [param: In()]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }
    }

    /// <summary>
    /// The scope and name in TypeIdentifier make this enum equivalent to Word's own, so values pass
    /// across as their numbers unchanged.
    /// </summary>
    [TypeIdentifierAttribute("00020905-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Word.WdExportFormat")]
    public enum WdExportFormat
    {
        wdExportFormatPDF = 17,
    }

    /// <summary>
    /// Range's Information property answers by one of these; only the table test is asked.
    /// </summary>
    [TypeIdentifierAttribute("00020905-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Word.WdInformation")]
    public enum WdInformation
    {
        wdWithInTable = 12,
    }

    /// <summary>
    /// Only the no-numbering case is named, so any list type reads as an unnamed non-zero value.
    /// </summary>
    [TypeIdentifierAttribute("00020905-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Word.WdListType")]
    public enum WdListType
    {
        wdListNoNumbering = 0,
    }

    /// <summary>
    /// Levels 1 to 9 are headings; body text is level 10, the one level named here.
    /// </summary>
    [TypeIdentifierAttribute("00020905-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Word.WdOutlineLevel")]
    public enum WdOutlineLevel
    {
        wdOutlineLevelBodyText = 10,
    }

    [TypeIdentifierAttribute("00020905-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Word.WdProtectionType")]
    public enum WdProtectionType
    {
        wdAllowOnlyRevisions = 0,
    }

    /// <summary>
    /// A move is recorded as a pair of revisions: one where the text left and one where it arrived.
    /// </summary>
    [TypeIdentifierAttribute("00020905-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Word.WdRevisionType")]
    public enum WdRevisionType
    {
        wdRevisionMovedFrom = 14,
        wdRevisionMovedTo = 15,
    }

    [TypeIdentifierAttribute("00020905-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Word.WdRevisionsMode")]
    public enum WdRevisionsMode
    {
        wdInlineRevisions = 1,
        wdMixedRevisions = 2,
    }

    [TypeIdentifierAttribute("00020905-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Word.WdRevisionsView")]
    public enum WdRevisionsView
    {
        wdRevisionsViewFinal = 0,
    }

    /// <summary>
    /// Positions are counted within one story, so they compare only within the same story.
    /// </summary>
    [TypeIdentifierAttribute("00020905-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Word.WdStoryType")]
    public enum WdStoryType
    {
        /// <summary>
        /// Value 1 is the document body; any other story type comes through as an unnamed value.
        /// </summary>
        wdMainTextStory = 1,
    }
}
#pragma warning restore 1591
