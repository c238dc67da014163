/*
 * Supplies the interop layer with WinRT interface tables and a runtime class name for a fixed set
 * of .NET types, which it uses when one of these types is exposed to native code. A module
 * initializer registers two lookup callbacks with ComWrappersSupport. Both callbacks key on the
 * exact string Type.ToString() produces and return null for any type they do not list.
 * LookupVtableEntries first reads a set of Initialized members, then builds an array of IID and
 * vtable-pointer pairs. LookupRuntimeClassName returns the WinRT name of the interface in that
 * array's first pair, so the two switches cover the same type strings and must change together.
 */
using System;
using System.Runtime.CompilerServices;
using static System.Runtime.InteropServices.ComWrappers;
using System.Runtime.InteropServices;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using Windows.Storage.Provider;
using Vanara.InteropServices;
namespace WinRT.DesktopClientGenericHelpers
{
    /// <summary>
    /// Holds no state. Both lookups depend only on the type string, and each call to
    /// LookupVtableEntries allocates a new entry array, so a caller may keep or change a returned
    /// array without affecting later calls.
    /// </summary>
    internal static class GlobalVtableLookup
    {
        /// <summary>
        /// [ModuleInitializer] makes the runtime call this method once, when the module is
        /// initialized and before other code in it runs. That registers the callbacks before this
        /// assembly can pass any listed type across the interop boundary. The attribute requires a
        /// static, parameterless, void method reachable from the module, so neither this method nor
        /// its class can be private.
        /// </summary>
        [ModuleInitializer]
        internal static void InitializeGlobalVtableLookup()
        {
            // Registers LookupVtableEntries as the callback ComWrappersSupport consults with a
            // Type to get that type's COM interface entries. A null result means this lookup has
            // nothing for the type.
            ComWrappersSupport.RegisterTypeComInterfaceEntriesLookup(LookupVtableEntries);
            // Registers the companion name lookup. For each type it lists, it returns the WinRT
            // name of the interface whose entry comes first in the array from LookupVtableEntries.
            // Reordering the entries of a case without changing its name makes the two lookups
            // disagree.
            ComWrappersSupport.RegisterTypeRuntimeClassNameLookup(LookupRuntimeClassName);
        }

        /// <summary>
        /// Returns the interface entries for one exact type, or null when the type is not listed.
        /// Each case first reads a group of Initialized members, then returns a fresh array of
        /// ComInterfaceEntry values whose IID and Vtable come from the matching ABI Methods class.
        /// For example, List&lt;string&gt; yields thirteen entries, running from the generic IList
        /// of String down to the non-generic IEnumerable.
        /// </summary>
        private static ComInterfaceEntry[]? LookupVtableEntries(Type type)
        {
			// Type.ToString() writes a constructed generic as its full name, a backtick and the
			// arity, then the argument names in brackets. List<string> becomes
			// "System.Collections.Generic.List`1[System.String]", which matches a case below. The
			// string comparison is exact and ordinal, so a subclass or a different type argument,
			// such as List<int>, falls through to default. A null type throws when ToString is
			// called.
			switch (type.ToString())
			{
				// Lists of IFolderBaseData get only the two non-generic entries, IList and
				// IEnumerable, so native code sees them through the bindable interfaces and not
				// through a typed vector. The List and ReadOnlyCollection forms share this one
				// answer.
				case "System.Collections.ObjectModel.ReadOnlyCollection`1[TorneTor.Model.Folder.IFolderBaseData]":
				case "System.Collections.Generic.List`1[TorneTor.Model.Folder.IFolderBaseData]":
					// No Initialized read comes before this array. It holds only the non-generic
					// IListMethods and IEnumerableMethods, which take no type argument.
					return [new ComInterfaceEntry() { IID = ABI.System.Collections.IListMethods.IID,Vtable = ABI.System.Collections.IListMethods.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.Collections.IEnumerableMethods.IID,Vtable = ABI.System.Collections.IEnumerableMethods.AbiToProjectionVftablePtr }];
				// Enumerator adapters appear under their ABI type name,
				// ToAbiEnumeratorAdapter`1[...]. Every such case returns the typed enumerator
				// entry, then any wider enumerator entries, with IDisposable last.
				case "ABI.System.Collections.Generic.ToAbiEnumeratorAdapter`1[System.Object]":
					// The discard keeps only the side effect of reading
					// IEnumerator_object.Initialized, and that read happens before any IID or
					// vtable pointer of the array is read. Every case with such lines keeps this
					// read-then-build order.
					_ = IEnumerator_object.Initialized;
					// Two entries result: the enumerator of Object, which the name lookup reports
					// as IIterator`1<Object>, and IDisposable, which WinRT sees as IClosable.
					return [new ComInterfaceEntry() { IID = ABI.System.Collections.Generic.IEnumeratorMethods<global::System.Object>.IID,Vtable = ABI.System.Collections.Generic.IEnumeratorMethods<global::System.Object>.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.IDisposableMethods.IID,Vtable = ABI.System.IDisposableMethods.AbiToProjectionVftablePtr }];
				// HashSet<string> implements no list interface, and it gets only enumerable
				// entries. There are six: generic IEnumerable of String, of IEnumerable<char>, of
				// IEnumerable<object>, of non-generic IEnumerable and of Object, plus non-generic
				// IEnumerable. Its first entry, IEnumerable of String, gives the name
				// IIterable`1<String>.
				case "System.Collections.Generic.HashSet`1[System.String]":
					// The reads include IEnumerable_char although the array has no
					// IEnumerable<char> entry, so reads and entries are not paired one to one.
					// These six enumerable reads also appear, among others, in the string-list
					// cases below.
					_ = IEnumerable_string.Initialized;
					_ = IEnumerable_char.Initialized;
					_ = IEnumerable_System_Collections_Generic_IEnumerable_char_.Initialized;
					_ = IEnumerable_object.Initialized;
					_ = IEnumerable_System_Collections_Generic_IEnumerable_object_.Initialized;
					_ = IEnumerable_System_Collections_IEnumerable.Initialized;
					return [new ComInterfaceEntry() { IID = ABI.System.Collections.Generic.IEnumerableMethods<global::System.String>.IID,Vtable = ABI.System.Collections.Generic.IEnumerableMethods<global::System.String>.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.Collections.Generic.IEnumerableMethods<global::System.Collections.Generic.IEnumerable<global::System.Char>>.IID,Vtable = ABI.System.Collections.Generic.IEnumerableMethods<global::System.Collections.Generic.IEnumerable<global::System.Char>>.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.Collections.Generic.IEnumerableMethods<global::System.Collections.Generic.IEnumerable<global::System.Object>>.IID,Vtable = ABI.System.Collections.Generic.IEnumerableMethods<global::System.Collections.Generic.IEnumerable<global::System.Object>>.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.Collections.Generic.IEnumerableMethods<global::System.Collections.IEnumerable>.IID,Vtable = ABI.System.Collections.Generic.IEnumerableMethods<global::System.Collections.IEnumerable>.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.Collections.Generic.IEnumerableMethods<global::System.Object>.IID,Vtable = ABI.System.Collections.Generic.IEnumerableMethods<global::System.Object>.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.Collections.IEnumerableMethods.IID,Vtable = ABI.System.Collections.IEnumerableMethods.AbiToProjectionVftablePtr }];
				// List<string> and ReadOnlyCollection<string> share one answer. It begins with the
				// generic IList of String, so the name lookup reports IVector`1<String> for both.
				// The String[] case further down begins with non-generic IList and is reported as
				// IBindableVector.
				case "System.Collections.Generic.List`1[System.String]":
				case "System.Collections.ObjectModel.ReadOnlyCollection`1[System.String]":
					// Twelve reads precede the thirteen-entry array. The same twelve, in the same
					// order, appear in the String[], RepeatedField<string> and
					// ImmutableList<string> cases.
					_ = IList_string.Initialized;
					_ = IReadOnlyList_string.Initialized;
					_ = IEnumerable_char.Initialized;
					_ = IReadOnlyList_System_Collections_Generic_IEnumerable_char_.Initialized;
					_ = IEnumerable_object.Initialized;
					_ = IReadOnlyList_System_Collections_Generic_IEnumerable_object_.Initialized;
					_ = IReadOnlyList_System_Collections_IEnumerable.Initialized;
					_ = IReadOnlyList_object.Initialized;
					_ = IEnumerable_string.Initialized;
					_ = IEnumerable_System_Collections_Generic_IEnumerable_char_.Initialized;
					_ = IEnumerable_System_Collections_Generic_IEnumerable_object_.Initialized;
					_ = IEnumerable_System_Collections_IEnumerable.Initialized;
					// The entries run in this order: the String list and read-only list, then
					// read-only lists over IEnumerable<char>, IEnumerable<object>, non-generic
					// IEnumerable and Object, then the matching enumerables, with non-generic
					// IList and IEnumerable last. The name lookup's IVector`1<String> stays
					// consistent only while IList of String stays first.
					return [new ComInterfaceEntry() { IID = ABI.System.Collections.Generic.IListMethods<global::System.String>.IID,Vtable = ABI.System.Collections.Generic.IListMethods<global::System.String>.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.Collections.Generic.IReadOnlyListMethods<global::System.String>.IID,Vtable = ABI.System.Collections.Generic.IReadOnlyListMethods<global::System.String>.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.Collections.Generic.IReadOnlyListMethods<global::System.Collections.Generic.IEnumerable<global::System.Char>>.IID,Vtable = ABI.System.Collections.Generic.IReadOnlyListMethods<global::System.Collections.Generic.IEnumerable<global::System.Char>>.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.Collections.Generic.IReadOnlyListMethods<global::System.Collections.Generic.IEnumerable<global::System.Object>>.IID,Vtable = ABI.System.Collections.Generic.IReadOnlyListMethods<global::System.Collections.Generic.IEnumerable<global::System.Object>>.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.Collections.Generic.IReadOnlyListMethods<global::System.Collections.IEnumerable>.IID,Vtable = ABI.System.Collections.Generic.IReadOnlyListMethods<global::System.Collections.IEnumerable>.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.Collections.Generic.IReadOnlyListMethods<global::System.Object>.IID,Vtable = ABI.System.Collections.Generic.IReadOnlyListMethods<global::System.Object>.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.Collections.Generic.IEnumerableMethods<global::System.String>.IID,Vtable = ABI.System.Collections.Generic.IEnumerableMethods<global::System.String>.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.Collections.Generic.IEnumerableMethods<global::System.Collections.Generic.IEnumerable<global::System.Char>>.IID,Vtable = ABI.System.Collections.Generic.IEnumerableMethods<global::System.Collections.Generic.IEnumerable<global::System.Char>>.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.Collections.Generic.IEnumerableMethods<global::System.Collections.Generic.IEnumerable<global::System.Object>>.IID,Vtable = ABI.System.Collections.Generic.IEnumerableMethods<global::System.Collections.Generic.IEnumerable<global::System.Object>>.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.Collections.Generic.IEnumerableMethods<global::System.Collections.IEnumerable>.IID,Vtable = ABI.System.Collections.Generic.IEnumerableMethods<global::System.Collections.IEnumerable>.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.Collections.Generic.IEnumerableMethods<global::System.Object>.IID,Vtable = ABI.System.Collections.Generic.IEnumerableMethods<global::System.Object>.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.Collections.IListMethods.IID,Vtable = ABI.System.Collections.IListMethods.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.Collections.IEnumerableMethods.IID,Vtable = ABI.System.Collections.IEnumerableMethods.AbiToProjectionVftablePtr }];
				// These ten dictionary, read-only dictionary, ConstantSplittableMap and HashSet
				// types over the program's model types get the narrowest answer. They receive only
				// enumerable of Object and non-generic IEnumerable, so native code can iterate
				// them but is given no map or key-value interface.
				case "System.Collections.Generic.Dictionary`2[System.String,TorneTor.Rest.Clients.Folders.Folder]":
				case "System.Collections.ObjectModel.ReadOnlyDictionary`2[System.String,TorneTor.Rest.Clients.Folders.Folder]":
				case "ABI.System.Collections.Generic.ConstantSplittableMap`2[System.String,TorneTor.Persistence.Registry.RegistryEntry]":
				case "System.Collections.Generic.Dictionary`2[System.String,TorneTor.Persistence.Registry.RegistryEntry]":
				case "System.Collections.Generic.Dictionary`2[System.String,TorneTor.Rest.Clients.Collections.Collection]":
				case "System.Collections.ObjectModel.ReadOnlyDictionary`2[System.String,TorneTor.Rest.Clients.Collections.Collection]":
				case "System.Collections.Generic.HashSet`1[TorneTor.Rest.Clients.Timeline.TimelineEntry]":
				case "System.Collections.ObjectModel.ReadOnlyDictionary`2[System.String,TorneTor.Persistence.Registry.RegistryEntry]":
				case "ABI.System.Collections.Generic.ConstantSplittableMap`2[System.String,TorneTor.Rest.Clients.Folders.Folder]":
				case "ABI.System.Collections.Generic.ConstantSplittableMap`2[System.String,TorneTor.Rest.Clients.Collections.Collection]":
					// Only IEnumerable_object is read, matching the single generic entry in the
					// array.
					_ = IEnumerable_object.Initialized;
					// The first entry is IEnumerable of Object, so the name lookup reports
					// IIterable`1<Object> for all ten of these types.
					return [new ComInterfaceEntry() { IID = ABI.System.Collections.Generic.IEnumerableMethods<global::System.Object>.IID,Vtable = ABI.System.Collections.Generic.IEnumerableMethods<global::System.Object>.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.Collections.IEnumerableMethods.IID,Vtable = ABI.System.Collections.IEnumerableMethods.AbiToProjectionVftablePtr }];
				// Arrays of model types get four entries. Non-generic IList comes first, which the
				// name lookup reports as IBindableVector, followed by read-only list of Object,
				// enumerable of Object and non-generic IEnumerable.
				case "TorneTor.Rest.Clients.User.UserData[]":
				case "TorneTor.Resource.Tenants.UserTenantResponse[]":
				case "TorneTor.Resource.Tenants.TenantDeletionResource.TenantDeletion[]":
				case "TorneTor.Persistence.Registry.RegistryEntry[]":
				case "TorneTor.Rest.Clients.Tenant.TenantData[]":
				case "TorneTor.FileSystem.Local.FileSystemEvent[]":
				case "TorneTor.Rest.Clients.OAuth.OAuthInfo[]":
					// There are two reads, one for each generic entry. No case in this switch
					// reads anything for the non-generic IList, IEnumerable or IDisposable
					// entries.
					_ = IReadOnlyList_object.Initialized;
					_ = IEnumerable_object.Initialized;
					return [new ComInterfaceEntry() { IID = ABI.System.Collections.IListMethods.IID,Vtable = ABI.System.Collections.IListMethods.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.Collections.Generic.IReadOnlyListMethods<global::System.Object>.IID,Vtable = ABI.System.Collections.Generic.IReadOnlyListMethods<global::System.Object>.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.Collections.Generic.IEnumerableMethods<global::System.Object>.IID,Vtable = ABI.System.Collections.Generic.IEnumerableMethods<global::System.Object>.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.Collections.IEnumerableMethods.IID,Vtable = ABI.System.Collections.IEnumerableMethods.AbiToProjectionVftablePtr }];
				// These List and ReadOnlyCollection types get the same four entries and reads as
				// the model arrays above, but with read-only list of Object first. The name lookup
				// therefore reports IVectorView`1<Object> for them instead of IBindableVector;
				// entry order alone separates the two groups.
				case "System.Collections.ObjectModel.ReadOnlyCollection`1[TorneTor.Rest.Clients.Tenant.TenantData]":
				case "System.Collections.Generic.List`1[TorneTor.Rest.Clients.Documents.Metadata.DocumentSyncMetadata]":
				case "System.Collections.ObjectModel.ReadOnlyCollection`1[TorneTor.Persistence.Registry.RegistryEntry]":
				case "System.Collections.ObjectModel.ReadOnlyCollection`1[TorneTor.Rest.Clients.Collections.Collection]":
				case "System.Collections.Generic.List`1[TorneTor.Rest.Clients.Tenant.TenantData]":
				case "System.Collections.Generic.List`1[TorneTor.Persistence.Registry.RegistryEntry]":
				case "System.Collections.ObjectModel.ReadOnlyCollection`1[TorneTor.Rest.Clients.Documents.Metadata.DocumentSyncMetadata]":
				case "System.Collections.Generic.List`1[TorneTor.FileSystem.Local.FileSystemEvent]":
				case "System.Collections.ObjectModel.ReadOnlyCollection`1[TorneTor.FileSystem.Local.FileSystemEvent]":
				case "System.Collections.Generic.List`1[TorneTor.Rest.Clients.Collections.Collection]":
					_ = IReadOnlyList_object.Initialized;
					_ = IEnumerable_object.Initialized;
					return [new ComInterfaceEntry() { IID = ABI.System.Collections.Generic.IReadOnlyListMethods<global::System.Object>.IID,Vtable = ABI.System.Collections.Generic.IReadOnlyListMethods<global::System.Object>.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.Collections.Generic.IEnumerableMethods<global::System.Object>.IID,Vtable = ABI.System.Collections.Generic.IEnumerableMethods<global::System.Object>.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.Collections.IListMethods.IID,Vtable = ABI.System.Collections.IListMethods.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.Collections.IEnumerableMethods.IID,Vtable = ABI.System.Collections.IEnumerableMethods.AbiToProjectionVftablePtr }];
				// The adapter over StorageProviderItemProperty gives three entries: its typed
				// enumerator, the enumerator of Object, and IDisposable. Its reported name is
				// IIterator`1 of that same property type.
				case "ABI.System.Collections.Generic.ToAbiEnumeratorAdapter`1[Windows.Storage.Provider.StorageProviderItemProperty]":
					// Both enumerator types are read before the array is built, one read per
					// generic entry.
					_ = IEnumerator_Windows_Storage_Provider_StorageProviderItemProperty.Initialized;
					_ = IEnumerator_object.Initialized;
					return [new ComInterfaceEntry() { IID = ABI.System.Collections.Generic.IEnumeratorMethods<global::Windows.Storage.Provider.StorageProviderItemProperty>.IID,Vtable = ABI.System.Collections.Generic.IEnumeratorMethods<global::Windows.Storage.Provider.StorageProviderItemProperty>.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.Collections.Generic.IEnumeratorMethods<global::System.Object>.IID,Vtable = ABI.System.Collections.Generic.IEnumeratorMethods<global::System.Object>.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.IDisposableMethods.IID,Vtable = ABI.System.IDisposableMethods.AbiToProjectionVftablePtr }];
				// String arrays carry the same thirteen entries and the same twelve reads as
				// List<string>. The difference is that non-generic IList is moved to the front,
				// which matches the name lookup's IBindableVector for this type.
				case "System.String[]":
					_ = IList_string.Initialized;
					_ = IReadOnlyList_string.Initialized;
					_ = IEnumerable_char.Initialized;
					_ = IReadOnlyList_System_Collections_Generic_IEnumerable_char_.Initialized;
					_ = IEnumerable_object.Initialized;
					_ = IReadOnlyList_System_Collections_Generic_IEnumerable_object_.Initialized;
					_ = IReadOnlyList_System_Collections_IEnumerable.Initialized;
					_ = IReadOnlyList_object.Initialized;
					_ = IEnumerable_string.Initialized;
					_ = IEnumerable_System_Collections_Generic_IEnumerable_char_.Initialized;
					_ = IEnumerable_System_Collections_Generic_IEnumerable_object_.Initialized;
					_ = IEnumerable_System_Collections_IEnumerable.Initialized;
					return [new ComInterfaceEntry() { IID = ABI.System.Collections.IListMethods.IID,Vtable = ABI.System.Collections.IListMethods.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.Collections.Generic.IListMethods<global::System.String>.IID,Vtable = ABI.System.Collections.Generic.IListMethods<global::System.String>.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.Collections.Generic.IReadOnlyListMethods<global::System.String>.IID,Vtable = ABI.System.Collections.Generic.IReadOnlyListMethods<global::System.String>.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.Collections.Generic.IReadOnlyListMethods<global::System.Collections.Generic.IEnumerable<global::System.Char>>.IID,Vtable = ABI.System.Collections.Generic.IReadOnlyListMethods<global::System.Collections.Generic.IEnumerable<global::System.Char>>.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.Collections.Generic.IReadOnlyListMethods<global::System.Collections.Generic.IEnumerable<global::System.Object>>.IID,Vtable = ABI.System.Collections.Generic.IReadOnlyListMethods<global::System.Collections.Generic.IEnumerable<global::System.Object>>.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.Collections.Generic.IReadOnlyListMethods<global::System.Collections.IEnumerable>.IID,Vtable = ABI.System.Collections.Generic.IReadOnlyListMethods<global::System.Collections.IEnumerable>.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.Collections.Generic.IReadOnlyListMethods<global::System.Object>.IID,Vtable = ABI.System.Collections.Generic.IReadOnlyListMethods<global::System.Object>.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.Collections.Generic.IEnumerableMethods<global::System.String>.IID,Vtable = ABI.System.Collections.Generic.IEnumerableMethods<global::System.String>.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.Collections.Generic.IEnumerableMethods<global::System.Collections.Generic.IEnumerable<global::System.Char>>.IID,Vtable = ABI.System.Collections.Generic.IEnumerableMethods<global::System.Collections.Generic.IEnumerable<global::System.Char>>.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.Collections.Generic.IEnumerableMethods<global::System.Collections.Generic.IEnumerable<global::System.Object>>.IID,Vtable = ABI.System.Collections.Generic.IEnumerableMethods<global::System.Collections.Generic.IEnumerable<global::System.Object>>.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.Collections.Generic.IEnumerableMethods<global::System.Collections.IEnumerable>.IID,Vtable = ABI.System.Collections.Generic.IEnumerableMethods<global::System.Collections.IEnumerable>.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.Collections.Generic.IEnumerableMethods<global::System.Object>.IID,Vtable = ABI.System.Collections.Generic.IEnumerableMethods<global::System.Object>.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.Collections.IEnumerableMethods.IID,Vtable = ABI.System.Collections.IEnumerableMethods.AbiToProjectionVftablePtr }];
				// RepeatedField<string> from Google.Protobuf and ImmutableList<string> share one
				// answer, which the name lookup reports as IVector`1<String>.
				case "Google.Protobuf.Collections.RepeatedField`1[System.String]":
				case "System.Collections.Immutable.ImmutableList`1[System.String]":
					_ = IList_string.Initialized;
					_ = IReadOnlyList_string.Initialized;
					_ = IEnumerable_char.Initialized;
					_ = IReadOnlyList_System_Collections_Generic_IEnumerable_char_.Initialized;
					_ = IEnumerable_object.Initialized;
					_ = IReadOnlyList_System_Collections_Generic_IEnumerable_object_.Initialized;
					_ = IReadOnlyList_System_Collections_IEnumerable.Initialized;
					_ = IReadOnlyList_object.Initialized;
					_ = IEnumerable_string.Initialized;
					_ = IEnumerable_System_Collections_Generic_IEnumerable_char_.Initialized;
					_ = IEnumerable_System_Collections_Generic_IEnumerable_object_.Initialized;
					_ = IEnumerable_System_Collections_IEnumerable.Initialized;
					// These are the same thirteen entries again, in a third order. Generic IList
					// of String is followed directly by non-generic IList, then the read-only
					// lists and the enumerables, with non-generic IEnumerable last.
					return [new ComInterfaceEntry() { IID = ABI.System.Collections.Generic.IListMethods<global::System.String>.IID,Vtable = ABI.System.Collections.Generic.IListMethods<global::System.String>.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.Collections.IListMethods.IID,Vtable = ABI.System.Collections.IListMethods.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.Collections.Generic.IReadOnlyListMethods<global::System.String>.IID,Vtable = ABI.System.Collections.Generic.IReadOnlyListMethods<global::System.String>.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.Collections.Generic.IReadOnlyListMethods<global::System.Collections.Generic.IEnumerable<global::System.Char>>.IID,Vtable = ABI.System.Collections.Generic.IReadOnlyListMethods<global::System.Collections.Generic.IEnumerable<global::System.Char>>.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.Collections.Generic.IReadOnlyListMethods<global::System.Collections.Generic.IEnumerable<global::System.Object>>.IID,Vtable = ABI.System.Collections.Generic.IReadOnlyListMethods<global::System.Collections.Generic.IEnumerable<global::System.Object>>.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.Collections.Generic.IReadOnlyListMethods<global::System.Collections.IEnumerable>.IID,Vtable = ABI.System.Collections.Generic.IReadOnlyListMethods<global::System.Collections.IEnumerable>.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.Collections.Generic.IReadOnlyListMethods<global::System.Object>.IID,Vtable = ABI.System.Collections.Generic.IReadOnlyListMethods<global::System.Object>.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.Collections.Generic.IEnumerableMethods<global::System.String>.IID,Vtable = ABI.System.Collections.Generic.IEnumerableMethods<global::System.String>.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.Collections.Generic.IEnumerableMethods<global::System.Collections.Generic.IEnumerable<global::System.Char>>.IID,Vtable = ABI.System.Collections.Generic.IEnumerableMethods<global::System.Collections.Generic.IEnumerable<global::System.Char>>.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.Collections.Generic.IEnumerableMethods<global::System.Collections.Generic.IEnumerable<global::System.Object>>.IID,Vtable = ABI.System.Collections.Generic.IEnumerableMethods<global::System.Collections.Generic.IEnumerable<global::System.Object>>.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.Collections.Generic.IEnumerableMethods<global::System.Collections.IEnumerable>.IID,Vtable = ABI.System.Collections.Generic.IEnumerableMethods<global::System.Collections.IEnumerable>.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.Collections.Generic.IEnumerableMethods<global::System.Object>.IID,Vtable = ABI.System.Collections.Generic.IEnumerableMethods<global::System.Object>.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.Collections.IEnumerableMethods.IID,Vtable = ABI.System.Collections.IEnumerableMethods.AbiToProjectionVftablePtr }];
				// These tasks, a SafeHGlobalHandle and a FileStream all implement IDisposable, and
				// each gets that interface alone, which WinRT names IClosable. Matching is by
				// exact type string, so a Task`1 with any other argument, such as Task<string>,
				// returns null.
				case "System.Threading.Tasks.Task":
				case "System.Threading.Tasks.Task`1[System.Boolean]":
				case "Vanara.InteropServices.SafeHGlobalHandle":
				case "System.Threading.Tasks.Task`1[System.Int32]":
				case "System.Threading.Tasks.Task`1[System.Threading.Tasks.Task]":
				case "System.Threading.Tasks.Task`1[TorneTor.Service.BackgroundServiceContext]":
				case "System.Threading.Tasks.Task`1[TorneTor.Persistence.Registry.RegistryEntry]":
				case "System.IO.FileStream":
					// This is a single-entry array, with no Initialized reads before it.
					return [new ComInterfaceEntry() { IID = ABI.System.IDisposableMethods.IID,Vtable = ABI.System.IDisposableMethods.AbiToProjectionVftablePtr }];
				// Both the mutable and the read-only Int32-to-String dictionary get the full
				// IDictionary entry first. Both are therefore reported as IMap`2<Int32, String>,
				// even the ReadOnlyDictionary. The ConstantSplittableMap case below starts with
				// the read-only dictionary entry instead and is reported as IMapView.
				case "System.Collections.Generic.Dictionary`2[System.Int32,System.String]":
				case "System.Collections.ObjectModel.ReadOnlyDictionary`2[System.Int32,System.String]":
					// The reads cover the dictionary, the read-only dictionary, the KeyValuePair
					// element, the enumerable of that pair and the enumerable of Object.
					// KeyValuePair_int_string has no entry of its own in this array.
					_ = IDictionary_int_string.Initialized;
					_ = IReadOnlyDictionary_int_string.Initialized;
					_ = KeyValuePair_int_string.Initialized;
					_ = IEnumerable_System_Collections_Generic_KeyValuePair_int__string_.Initialized;
					_ = IEnumerable_object.Initialized;
					// Five entries result: IDictionary, IReadOnlyDictionary, enumerable of
					// KeyValuePair<int, string>, enumerable of Object, and non-generic IEnumerable
					// last.
					return [new ComInterfaceEntry() { IID = ABI.System.Collections.Generic.IDictionaryMethods<global::System.Int32, global::System.String>.IID,Vtable = ABI.System.Collections.Generic.IDictionaryMethods<global::System.Int32, global::System.String>.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.Collections.Generic.IReadOnlyDictionaryMethods<global::System.Int32, global::System.String>.IID,Vtable = ABI.System.Collections.Generic.IReadOnlyDictionaryMethods<global::System.Int32, global::System.String>.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.Collections.Generic.IEnumerableMethods<global::System.Collections.Generic.KeyValuePair<global::System.Int32, global::System.String>>.IID,Vtable = ABI.System.Collections.Generic.IEnumerableMethods<global::System.Collections.Generic.KeyValuePair<global::System.Int32, global::System.String>>.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.Collections.Generic.IEnumerableMethods<global::System.Object>.IID,Vtable = ABI.System.Collections.Generic.IEnumerableMethods<global::System.Object>.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.Collections.IEnumerableMethods.IID,Vtable = ABI.System.Collections.IEnumerableMethods.AbiToProjectionVftablePtr }];
				// A KeyValuePair<int, string> exposed on its own gets a single entry, the
				// key-value-pair interface, reported as IKeyValuePair`2<Int32, String>.
				case "System.Collections.Generic.KeyValuePair`2[System.Int32,System.String]":
					_ = KeyValuePair_int_string.Initialized;
					return [new ComInterfaceEntry() { IID = ABI.System.Collections.Generic.KeyValuePairMethods<global::System.Int32, global::System.String>.IID,Vtable = ABI.System.Collections.Generic.KeyValuePairMethods<global::System.Int32, global::System.String>.AbiToProjectionVftablePtr }];
				// The adapter over non-generic IEnumerable elements is reported as
				// IIterator`1<Microsoft.UI.Xaml.Interop.IBindableIterable>, the WinRT name for
				// non-generic IEnumerable.
				case "ABI.System.Collections.Generic.ToAbiEnumeratorAdapter`1[System.Collections.IEnumerable]":
					_ = IEnumerator_System_Collections_IEnumerable.Initialized;
					return [new ComInterfaceEntry() { IID = ABI.System.Collections.Generic.IEnumeratorMethods<global::System.Collections.IEnumerable>.IID,Vtable = ABI.System.Collections.Generic.IEnumeratorMethods<global::System.Collections.IEnumerable>.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.IDisposableMethods.IID,Vtable = ABI.System.IDisposableMethods.AbiToProjectionVftablePtr }];
				// StorageProviderItemProperty arrays, the only Windows-type array listed, follow
				// the array pattern. Non-generic IList comes first, reported as IBindableVector,
				// then the typed list and read-only list, read-only list of Object, the two
				// enumerables and non-generic IEnumerable.
				case "Windows.Storage.Provider.StorageProviderItemProperty[]":
					_ = IList_Windows_Storage_Provider_StorageProviderItemProperty.Initialized;
					_ = IReadOnlyList_Windows_Storage_Provider_StorageProviderItemProperty.Initialized;
					_ = IReadOnlyList_object.Initialized;
					_ = IEnumerable_Windows_Storage_Provider_StorageProviderItemProperty.Initialized;
					_ = IEnumerable_object.Initialized;
					return [new ComInterfaceEntry() { IID = ABI.System.Collections.IListMethods.IID,Vtable = ABI.System.Collections.IListMethods.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.Collections.Generic.IListMethods<global::Windows.Storage.Provider.StorageProviderItemProperty>.IID,Vtable = ABI.System.Collections.Generic.IListMethods<global::Windows.Storage.Provider.StorageProviderItemProperty>.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.Collections.Generic.IReadOnlyListMethods<global::Windows.Storage.Provider.StorageProviderItemProperty>.IID,Vtable = ABI.System.Collections.Generic.IReadOnlyListMethods<global::Windows.Storage.Provider.StorageProviderItemProperty>.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.Collections.Generic.IReadOnlyListMethods<global::System.Object>.IID,Vtable = ABI.System.Collections.Generic.IReadOnlyListMethods<global::System.Object>.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.Collections.Generic.IEnumerableMethods<global::Windows.Storage.Provider.StorageProviderItemProperty>.IID,Vtable = ABI.System.Collections.Generic.IEnumerableMethods<global::Windows.Storage.Provider.StorageProviderItemProperty>.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.Collections.Generic.IEnumerableMethods<global::System.Object>.IID,Vtable = ABI.System.Collections.Generic.IEnumerableMethods<global::System.Object>.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.Collections.IEnumerableMethods.IID,Vtable = ABI.System.Collections.IEnumerableMethods.AbiToProjectionVftablePtr }];
				// The KeyValuePair enumerator adapter reads the pair itself as well as both
				// enumerator types before it builds its three entries.
				case "ABI.System.Collections.Generic.ToAbiEnumeratorAdapter`1[System.Collections.Generic.KeyValuePair`2[System.Int32,System.String]]":
					_ = KeyValuePair_int_string.Initialized;
					_ = IEnumerator_System_Collections_Generic_KeyValuePair_int__string_.Initialized;
					_ = IEnumerator_object.Initialized;
					return [new ComInterfaceEntry() { IID = ABI.System.Collections.Generic.IEnumeratorMethods<global::System.Collections.Generic.KeyValuePair<global::System.Int32, global::System.String>>.IID,Vtable = ABI.System.Collections.Generic.IEnumeratorMethods<global::System.Collections.Generic.KeyValuePair<global::System.Int32, global::System.String>>.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.Collections.Generic.IEnumeratorMethods<global::System.Object>.IID,Vtable = ABI.System.Collections.Generic.IEnumeratorMethods<global::System.Object>.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.IDisposableMethods.IID,Vtable = ABI.System.IDisposableMethods.AbiToProjectionVftablePtr }];
				// Type arrays mirror the StorageProviderItemProperty array with Type as the
				// element: seven entries, with non-generic IList first and the same five reads.
				case "System.Type[]":
					_ = IList_System_Type.Initialized;
					_ = IReadOnlyList_System_Type.Initialized;
					_ = IReadOnlyList_object.Initialized;
					_ = IEnumerable_System_Type.Initialized;
					_ = IEnumerable_object.Initialized;
					return [new ComInterfaceEntry() { IID = ABI.System.Collections.IListMethods.IID,Vtable = ABI.System.Collections.IListMethods.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.Collections.Generic.IListMethods<global::System.Type>.IID,Vtable = ABI.System.Collections.Generic.IListMethods<global::System.Type>.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.Collections.Generic.IReadOnlyListMethods<global::System.Type>.IID,Vtable = ABI.System.Collections.Generic.IReadOnlyListMethods<global::System.Type>.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.Collections.Generic.IReadOnlyListMethods<global::System.Object>.IID,Vtable = ABI.System.Collections.Generic.IReadOnlyListMethods<global::System.Object>.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.Collections.Generic.IEnumerableMethods<global::System.Type>.IID,Vtable = ABI.System.Collections.Generic.IEnumerableMethods<global::System.Type>.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.Collections.Generic.IEnumerableMethods<global::System.Object>.IID,Vtable = ABI.System.Collections.Generic.IEnumerableMethods<global::System.Object>.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.Collections.IEnumerableMethods.IID,Vtable = ABI.System.Collections.IEnumerableMethods.AbiToProjectionVftablePtr }];
				// The enumerator over IEnumerable<char> elements has three entries: its typed
				// enumerator, the enumerator of non-generic IEnumerable, and IDisposable. Unlike
				// the String adapter below, it has no enumerator-of-Object entry.
				case "ABI.System.Collections.Generic.ToAbiEnumeratorAdapter`1[System.Collections.Generic.IEnumerable`1[System.Char]]":
					_ = IEnumerable_char.Initialized;
					_ = IEnumerator_System_Collections_Generic_IEnumerable_char_.Initialized;
					_ = IEnumerator_System_Collections_IEnumerable.Initialized;
					return [new ComInterfaceEntry() { IID = ABI.System.Collections.Generic.IEnumeratorMethods<global::System.Collections.Generic.IEnumerable<global::System.Char>>.IID,Vtable = ABI.System.Collections.Generic.IEnumeratorMethods<global::System.Collections.Generic.IEnumerable<global::System.Char>>.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.Collections.Generic.IEnumeratorMethods<global::System.Collections.IEnumerable>.IID,Vtable = ABI.System.Collections.Generic.IEnumeratorMethods<global::System.Collections.IEnumerable>.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.IDisposableMethods.IID,Vtable = ABI.System.IDisposableMethods.AbiToProjectionVftablePtr }];
				// The String enumerator adapter has the widest set, six entries running from
				// IEnumerator of String through IEnumerator of Object, then IDisposable. These
				// match the element types the string lists above expose as read-only lists and
				// enumerables.
				case "ABI.System.Collections.Generic.ToAbiEnumeratorAdapter`1[System.String]":
					_ = IEnumerator_string.Initialized;
					_ = IEnumerable_char.Initialized;
					_ = IEnumerator_System_Collections_Generic_IEnumerable_char_.Initialized;
					_ = IEnumerable_object.Initialized;
					_ = IEnumerator_System_Collections_Generic_IEnumerable_object_.Initialized;
					_ = IEnumerator_System_Collections_IEnumerable.Initialized;
					_ = IEnumerator_object.Initialized;
					return [new ComInterfaceEntry() { IID = ABI.System.Collections.Generic.IEnumeratorMethods<global::System.String>.IID,Vtable = ABI.System.Collections.Generic.IEnumeratorMethods<global::System.String>.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.Collections.Generic.IEnumeratorMethods<global::System.Collections.Generic.IEnumerable<global::System.Char>>.IID,Vtable = ABI.System.Collections.Generic.IEnumeratorMethods<global::System.Collections.Generic.IEnumerable<global::System.Char>>.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.Collections.Generic.IEnumeratorMethods<global::System.Collections.Generic.IEnumerable<global::System.Object>>.IID,Vtable = ABI.System.Collections.Generic.IEnumeratorMethods<global::System.Collections.Generic.IEnumerable<global::System.Object>>.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.Collections.Generic.IEnumeratorMethods<global::System.Collections.IEnumerable>.IID,Vtable = ABI.System.Collections.Generic.IEnumeratorMethods<global::System.Collections.IEnumerable>.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.Collections.Generic.IEnumeratorMethods<global::System.Object>.IID,Vtable = ABI.System.Collections.Generic.IEnumeratorMethods<global::System.Object>.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.IDisposableMethods.IID,Vtable = ABI.System.IDisposableMethods.AbiToProjectionVftablePtr }];
				// ConstantSplittableMap over Int32 and String starts with the read-only dictionary
				// entry, not IDictionary, so it is reported as IMapView`2<Int32, String>. The
				// String-keyed ConstantSplittableMap cases above get only the two enumerable
				// entries.
				case "ABI.System.Collections.Generic.ConstantSplittableMap`2[System.Int32,System.String]":
					_ = IReadOnlyDictionary_int_string.Initialized;
					_ = KeyValuePair_int_string.Initialized;
					_ = IEnumerable_System_Collections_Generic_KeyValuePair_int__string_.Initialized;
					_ = IEnumerable_object.Initialized;
					return [new ComInterfaceEntry() { IID = ABI.System.Collections.Generic.IReadOnlyDictionaryMethods<global::System.Int32, global::System.String>.IID,Vtable = ABI.System.Collections.Generic.IReadOnlyDictionaryMethods<global::System.Int32, global::System.String>.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.Collections.Generic.IEnumerableMethods<global::System.Collections.Generic.KeyValuePair<global::System.Int32, global::System.String>>.IID,Vtable = ABI.System.Collections.Generic.IEnumerableMethods<global::System.Collections.Generic.KeyValuePair<global::System.Int32, global::System.String>>.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.Collections.Generic.IEnumerableMethods<global::System.Object>.IID,Vtable = ABI.System.Collections.Generic.IEnumerableMethods<global::System.Object>.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.Collections.IEnumerableMethods.IID,Vtable = ABI.System.Collections.IEnumerableMethods.AbiToProjectionVftablePtr }];
				// The enumerator over IEnumerable<object> elements is shaped like the
				// IEnumerable<char> adapter: its typed enumerator, the enumerator of non-generic
				// IEnumerable, and IDisposable.
				case "ABI.System.Collections.Generic.ToAbiEnumeratorAdapter`1[System.Collections.Generic.IEnumerable`1[System.Object]]":
					_ = IEnumerable_object.Initialized;
					_ = IEnumerator_System_Collections_Generic_IEnumerable_object_.Initialized;
					_ = IEnumerator_System_Collections_IEnumerable.Initialized;
					return [new ComInterfaceEntry() { IID = ABI.System.Collections.Generic.IEnumeratorMethods<global::System.Collections.Generic.IEnumerable<global::System.Object>>.IID,Vtable = ABI.System.Collections.Generic.IEnumeratorMethods<global::System.Collections.Generic.IEnumerable<global::System.Object>>.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.Collections.Generic.IEnumeratorMethods<global::System.Collections.IEnumerable>.IID,Vtable = ABI.System.Collections.Generic.IEnumeratorMethods<global::System.Collections.IEnumerable>.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.IDisposableMethods.IID,Vtable = ABI.System.IDisposableMethods.AbiToProjectionVftablePtr }];
				// The enumerator over Type elements is reported as
				// IIterator`1<Windows.UI.Xaml.Interop.TypeName>, because Type projects to TypeName
				// in WinRT.
				case "ABI.System.Collections.Generic.ToAbiEnumeratorAdapter`1[System.Type]":
					_ = IEnumerator_System_Type.Initialized;
					_ = IEnumerator_object.Initialized;
					return [new ComInterfaceEntry() { IID = ABI.System.Collections.Generic.IEnumeratorMethods<global::System.Type>.IID,Vtable = ABI.System.Collections.Generic.IEnumeratorMethods<global::System.Type>.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.Collections.Generic.IEnumeratorMethods<global::System.Object>.IID,Vtable = ABI.System.Collections.Generic.IEnumeratorMethods<global::System.Object>.AbiToProjectionVftablePtr }, new ComInterfaceEntry() { IID = ABI.System.IDisposableMethods.IID,Vtable = ABI.System.IDisposableMethods.AbiToProjectionVftablePtr }];
				// Every type string not listed above ends up here, including subclasses of the
				// listed types and any other type argument for the listed generics.
				default:
					// Null tells the caller that this lookup has no entries for the type. No
					// exception is raised, and nothing is remembered between calls.
					return null;
			}
		}

        /// <summary>
        /// Maps the same type strings as LookupVtableEntries to a WinRT interface name, or returns
        /// null when the type is unlisted. In each case the name is the WinRT form of the first
        /// entry of that type's array in the other lookup. For example, HashSet&lt;string&gt;
        /// starts with IEnumerable of String and gets
        /// "Windows.Foundation.Collections.IIterable`1&lt;String&gt;". Arrays that start with
        /// non-generic IList get "Microsoft.UI.Xaml.Interop.IBindableVector".
        /// </summary>
        private static string? LookupRuntimeClassName(Type type)
        {
			// A switch expression on the same ToString() text, with or-patterns grouping the types
			// that share a name. Matching is exact and ordinal, so a string missing here yields
			// null even when the other lookup lists it. The returned names spell generic arguments
			// the WinRT way, as Int32 and String with a space after the comma, unlike the
			// bracketed .NET form being matched.
			return type.ToString() switch
			{
				"System.Collections.ObjectModel.ReadOnlyCollection`1[TorneTor.Model.Folder.IFolderBaseData]" or
				"TorneTor.Rest.Clients.User.UserData[]" or
				"TorneTor.Resource.Tenants.UserTenantResponse[]" or
				"System.String[]" or
				"TorneTor.Resource.Tenants.TenantDeletionResource.TenantDeletion[]" or
				"Windows.Storage.Provider.StorageProviderItemProperty[]" or
				"System.Type[]" or
				"TorneTor.Persistence.Registry.RegistryEntry[]" or
				"TorneTor.Rest.Clients.Tenant.TenantData[]" or
				"System.Collections.Generic.List`1[TorneTor.Model.Folder.IFolderBaseData]" or
				"TorneTor.FileSystem.Local.FileSystemEvent[]" or
				"TorneTor.Rest.Clients.OAuth.OAuthInfo[]" => "Microsoft.UI.Xaml.Interop.IBindableVector",
				"ABI.System.Collections.Generic.ToAbiEnumeratorAdapter`1[System.Object]" => "Windows.Foundation.Collections.IIterator`1<Object>",
				"System.Collections.Generic.HashSet`1[System.String]" => "Windows.Foundation.Collections.IIterable`1<String>",
				"System.Collections.Generic.List`1[System.String]" or
				"Google.Protobuf.Collections.RepeatedField`1[System.String]" or
				"System.Collections.ObjectModel.ReadOnlyCollection`1[System.String]" or
				"System.Collections.Immutable.ImmutableList`1[System.String]" => "Windows.Foundation.Collections.IVector`1<String>",
				"System.Collections.Generic.Dictionary`2[System.String,TorneTor.Rest.Clients.Folders.Folder]" or
				"System.Collections.ObjectModel.ReadOnlyDictionary`2[System.String,TorneTor.Rest.Clients.Folders.Folder]" or
				"ABI.System.Collections.Generic.ConstantSplittableMap`2[System.String,TorneTor.Persistence.Registry.RegistryEntry]" or
				"System.Collections.Generic.Dictionary`2[System.String,TorneTor.Persistence.Registry.RegistryEntry]" or
				"System.Collections.Generic.Dictionary`2[System.String,TorneTor.Rest.Clients.Collections.Collection]" or
				"System.Collections.ObjectModel.ReadOnlyDictionary`2[System.String,TorneTor.Rest.Clients.Collections.Collection]" or
				"System.Collections.Generic.HashSet`1[TorneTor.Rest.Clients.Timeline.TimelineEntry]" or
				"System.Collections.ObjectModel.ReadOnlyDictionary`2[System.String,TorneTor.Persistence.Registry.RegistryEntry]" or
				"ABI.System.Collections.Generic.ConstantSplittableMap`2[System.String,TorneTor.Rest.Clients.Folders.Folder]" or
				"ABI.System.Collections.Generic.ConstantSplittableMap`2[System.String,TorneTor.Rest.Clients.Collections.Collection]" => "Windows.Foundation.Collections.IIterable`1<Object>",
				"System.Collections.ObjectModel.ReadOnlyCollection`1[TorneTor.Rest.Clients.Tenant.TenantData]" or
				"System.Collections.Generic.List`1[TorneTor.Rest.Clients.Documents.Metadata.DocumentSyncMetadata]" or
				"System.Collections.ObjectModel.ReadOnlyCollection`1[TorneTor.Persistence.Registry.RegistryEntry]" or
				"System.Collections.ObjectModel.ReadOnlyCollection`1[TorneTor.Rest.Clients.Collections.Collection]" or
				"System.Collections.Generic.List`1[TorneTor.Rest.Clients.Tenant.TenantData]" or
				"System.Collections.Generic.List`1[TorneTor.Persistence.Registry.RegistryEntry]" or
				"System.Collections.ObjectModel.ReadOnlyCollection`1[TorneTor.Rest.Clients.Documents.Metadata.DocumentSyncMetadata]" or
				"System.Collections.Generic.List`1[TorneTor.FileSystem.Local.FileSystemEvent]" or
				"System.Collections.ObjectModel.ReadOnlyCollection`1[TorneTor.FileSystem.Local.FileSystemEvent]" or
				"System.Collections.Generic.List`1[TorneTor.Rest.Clients.Collections.Collection]" => "Windows.Foundation.Collections.IVectorView`1<Object>",
				"ABI.System.Collections.Generic.ToAbiEnumeratorAdapter`1[Windows.Storage.Provider.StorageProviderItemProperty]" => "Windows.Foundation.Collections.IIterator`1<Windows.Storage.Provider.StorageProviderItemProperty>",
				"System.Threading.Tasks.Task" or
				"System.Threading.Tasks.Task`1[System.Boolean]" or
				"Vanara.InteropServices.SafeHGlobalHandle" or
				"System.Threading.Tasks.Task`1[System.Int32]" or
				"System.Threading.Tasks.Task`1[System.Threading.Tasks.Task]" or
				"System.Threading.Tasks.Task`1[TorneTor.Service.BackgroundServiceContext]" or
				"System.Threading.Tasks.Task`1[TorneTor.Persistence.Registry.RegistryEntry]" or
				"System.IO.FileStream" => "Windows.Foundation.IClosable",
				"System.Collections.Generic.Dictionary`2[System.Int32,System.String]" or
				"System.Collections.ObjectModel.ReadOnlyDictionary`2[System.Int32,System.String]" => "Windows.Foundation.Collections.IMap`2<Int32, String>",
				"System.Collections.Generic.KeyValuePair`2[System.Int32,System.String]" => "Windows.Foundation.Collections.IKeyValuePair`2<Int32, String>",
				"ABI.System.Collections.Generic.ToAbiEnumeratorAdapter`1[System.Collections.IEnumerable]" => "Windows.Foundation.Collections.IIterator`1<Microsoft.UI.Xaml.Interop.IBindableIterable>",
				"ABI.System.Collections.Generic.ToAbiEnumeratorAdapter`1[System.Collections.Generic.KeyValuePair`2[System.Int32,System.String]]" => "Windows.Foundation.Collections.IIterator`1<Windows.Foundation.Collections.IKeyValuePair`2<Int32, String>>",
				"ABI.System.Collections.Generic.ToAbiEnumeratorAdapter`1[System.Collections.Generic.IEnumerable`1[System.Char]]" => "Windows.Foundation.Collections.IIterator`1<Windows.Foundation.Collections.IIterable`1<Char>>",
				"ABI.System.Collections.Generic.ToAbiEnumeratorAdapter`1[System.String]" => "Windows.Foundation.Collections.IIterator`1<String>",
				"ABI.System.Collections.Generic.ConstantSplittableMap`2[System.Int32,System.String]" => "Windows.Foundation.Collections.IMapView`2<Int32, String>",
				"ABI.System.Collections.Generic.ToAbiEnumeratorAdapter`1[System.Collections.Generic.IEnumerable`1[System.Object]]" => "Windows.Foundation.Collections.IIterator`1<Windows.Foundation.Collections.IIterable`1<Object>>",
				"ABI.System.Collections.Generic.ToAbiEnumeratorAdapter`1[System.Type]" => "Windows.Foundation.Collections.IIterator`1<Windows.UI.Xaml.Interop.TypeName>",
				_ => null
			};
		}

    }
}
