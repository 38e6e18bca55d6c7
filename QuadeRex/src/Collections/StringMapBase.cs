using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using QuadeRex.Diagnostics;

namespace QuadeRex.Collections {
    public abstract class StringMapBase<T, TComparer> : IReadOnlyMap<string, T>
    where TComparer : IComparer<char>, IEqualityComparer<char> {
        private readonly TComparer _comparer;
        protected readonly Node[] IndexedTree;

        // Clears the sign bit so that the hash modulo is never negative.
        protected const int HashCodeMask = unchecked(0x7FFFFFFF);

        protected StringMapBase(IEnumerable<KeyValuePair<string, T>> values, int hashingThreshold, TComparer comparer) {
            ExceptionHelpers.ThrowIfNull(values, nameof(values));
            ExceptionHelpers.ThrowIfNegative(hashingThreshold, nameof(hashingThreshold));
            if (comparer == null) {
                ExceptionHelpers.ThrowArgumentNull(nameof(comparer));
            }

            _comparer = comparer;

            // Two-pass initialization: build a temporary tree, then finalize into an optimized representation.
            var builder = new Builder(hashingThreshold, comparer);

            var (buildRootNode, nodeCount) = builder.BuildTempTree(values);
            Count = nodeCount;
            IndexedTree = builder.BuildFinalTree(buildRootNode);
        }

        // Note: Insertion order is not retained by this implementation.
        public int Count { get; }

        public TComparer Comparer {
            get {
                return _comparer;
            }
        }

        public T this[string key] {
            get {
                if (key == null) {
                    ExceptionHelpers.ThrowArgumentNull(nameof(key));
                }

                var index = GetNodeIndex(key);
                if (index < 0) {
                    ExceptionHelpers.ThrowKeyNotFound();
                }

                return IndexedTree[index].Value;
            }
        }

        public bool TryGetValue(string key, out T value) {
            if (key == null) {
                ExceptionHelpers.ThrowArgumentNull(nameof(key));
            }

            var index = GetNodeIndex(key);
            if (index >= 0) {
                value = IndexedTree[index].Value;
                return true;
            }

            value = default;
            return false;
        }

        public bool ContainsKey(string key) {
            if (key == null) {
                ExceptionHelpers.ThrowArgumentNull(nameof(key));
            }

            var index = GetNodeIndex(key);
            return index >= 0;
        }

        protected int GetNodeIndex(string key) {
            if (IndexedTree.Length == 0) return -1;
            int currentNodeIndex = 0;
            ref var currentNode = ref IndexedTree[currentNodeIndex];
            var keySegment = currentNode.KeySegment;
            for (int i = 0; ;) {
                if (keySegment.Length > key.Length - i) { // The rest of the key is too short to match this node.
                    break;
                }

                // Compare this node's key segment to the same part of the key.

                int j;
                for (j = 0; j < keySegment.Length; j++, i++) {
                    if (!_comparer.Equals(keySegment[j], key[i])) {
                        break;
                    }
                }

                if (j < keySegment.Length) { // Keys don't match.
                    break;
                }

                if (i == key.Length) {
                    // We ran out of key, return the node we found at this index, if it has a value at all.
                    return currentNode.HasValue ? currentNodeIndex : -1;
                }

                // Find a child node matching the next key character.
                int childIndex = currentNode.ChildIndex;
                if (childIndex == -1) { // No child node.
                    break;
                }

                if (childIndex < -1) // Hash node.
                {
                    currentNodeIndex = FindNextMatchingHashedNode(currentNodeIndex + 1, ~childIndex, key[i]);
                }
                else {
                    currentNodeIndex = FindNextMatchingChildNode(childIndex, key[i]);
                }

                if (currentNodeIndex < 0) { // No child node matching the next character, key absent.
                    break;
                }

                currentNode = ref IndexedTree[currentNodeIndex];
                keySegment = currentNode.KeySegment;

                if (currentNode.IsEmpty) {
                    break;
                }
            }

            return -1;
        }

        private int FindNextMatchingHashedNode(int hashMapStart, int length, char matchChar) {
            int index = hashMapStart + ( ( _comparer.GetHashCode(matchChar) & HashCodeMask ) % length );
            ref var node = ref IndexedTree[index];
            if (node.KeySegment == null) {
                // Must be a collision node
                return node.IsTermination ? FindNextMatchingChildNode(node.ChildIndex, matchChar) : -1;
            }

            return _comparer.Equals(matchChar, node.KeySegment[0]) ? index : -1;
        }

        private int FindNextMatchingChildNode(int childIndex, char matchChar) {
            ref var node = ref IndexedTree[childIndex];
            if (node.KeySegment.Length <= 0) {
                return FindNextMatchingHashedNode(childIndex + 1, ~node.ChildIndex, matchChar);
            }

            int difference = _comparer.Compare(matchChar, node.KeySegment[0]);
            if (difference == 0) return childIndex;

            if (difference < 0) { // < matchChar, find the lower bound
                while (true) {
                    childIndex--;
                    node = ref IndexedTree[childIndex];
                    if (node.KeySegment == null) {
                        break;
                    }

                    difference = _comparer.Compare(matchChar, node.KeySegment[0]);
                    if (difference == 0) return childIndex;

                    if (difference > 0 /* index node is less than matchChar */||
                        node.IsTermination) // Out of bounds
                    {
                        break;
                    }
                }
            }
            else {
                // upper bound
                while (!node.IsTermination) {
                    childIndex++;
                    node = ref IndexedTree[childIndex];
                    difference = _comparer.Compare(matchChar, node.KeySegment[0]);
                    if (difference == 0) return childIndex;

                    if (difference < 0) {
                        break;
                    }
                }
            }

            return -1;
        }

        // The final tree is a flat array of nodes:
        // - Normal nodes hold a key segment, an optional value and the index of their children (-1 if none).
        // - Hash roots store the size of a hash table of their children, which directly follows them.
        // - Collision markers (null key segment) point into the sorted list of nodes sharing a hash bucket.
        // - Termination markers (null key segment, child index -1) precede single child nodes.
        // Sorted sibling lists are searched from their middle; their first and last nodes carry the termination flag.
        protected readonly struct Node {
            public readonly T Value;

            public readonly string KeySegment; // null for collision and termination markers

            // Child index: 30 bits
            // Has value flag: 1 bit
            // Termination flag: 1 bit
            private readonly int _combinedStore;

            private Node(T value, string keySegment, int combinedStore) {
                Value = value;
                KeySegment = keySegment;
                _combinedStore = combinedStore;
            }

            public static Node MakeNormal(string keySegment, int childIndex, bool isTermination) {
                return new Node(default, keySegment, ( childIndex << 2 ) | ( isTermination ? (int) NodeType.Termination : 0 ));
            }

            public static Node MakeNormal(T value, string keySegment, int childIndex, bool isTermination) {
                return new Node(value, keySegment, ( childIndex << 2 ) | (int) NodeType.Value | ( isTermination ? (int) NodeType.Termination : 0 ));
            }

            public static Node MakeHashRoot(string keySegment, int hashSize, bool isTermination) {
                return new Node(default, keySegment, ( ~hashSize << 2 ) | ( isTermination ? (int) NodeType.Termination : 0 ));
            }

            public static Node MakeHashRoot(T value, string keySegment, int hashSize, bool isTermination) {
                return new Node(value, keySegment, ( ~hashSize << 2 ) | (int) NodeType.Value | ( isTermination ? (int) NodeType.Termination : 0 ));
            }

            public static Node MakeCollision(int childIndex) {
                return new Node(default, null, ( childIndex << 2 ) | (int) NodeType.Termination);
            }

            public static Node MakeTermination() {
                return new Node(default, null, ( -1 << 2 ) | (int) NodeType.Termination);
            }

            public int ChildIndex {
                get {
                    return _combinedStore >> 2;
                }
            }

            public int HashSize {
                get {
                    return ~( _combinedStore >> 2 );
                }
            }

            public bool IsHashRoot {
                get {
                    return ChildIndex < -1;
                }
            }

            public bool HasValue {
                get {
                    return ( Type & NodeType.Value ) != NodeType.Empty;
                }
            }

            public bool IsTermination {
                get {
                    return ( Type & NodeType.Termination ) != NodeType.Empty;
                }
            }

            public NodeType Type {
                get {
                    return (NodeType) ( _combinedStore & 0x03 );
                }
            }

            public bool IsEmpty {
                get {
                    // Unused slot, such as an empty bucket of a hash table.
                    return _combinedStore == 0 && KeySegment == null;
                }
            }

            public override string ToString() {
                if (IsEmpty) return "-";
                var type = Type;
                int childIndex = ChildIndex;
                var sb = new StringBuilder();
                if (KeySegment != null) {
                    sb.Append('"').Append(KeySegment).Append('"');
                }
                else {
                    if (childIndex != -1) {
                        sb.Append("<collision>");
                    }
                    else {
                        sb.Append("<marker>");
                    }
                }

                if ((type & NodeType.Value) != NodeType.Empty) {
                    sb.Append(' ').Append(Value);
                }

                if (childIndex < -1) {
                    sb.Append(" > #(").Append(~childIndex).Append(')');
                }
                else if (childIndex >= 0) {
                    sb.Append(" > #").Append(childIndex);
                }

                if ((type & NodeType.Termination) != NodeType.Empty) {
                    sb.Append(" !");
                }

                return sb.ToString();
            }
        }

        [Flags]
        protected enum NodeType {
            Empty = 0,
            Termination = 1 << 0,
            Value = 1 << 1,
        }


        /// <summary>
        /// Helper class for initializing StringMaps.
        /// The initialization is done in two passes:
        /// 1) Build a dynamic BuildNode tree from the input data IEnumerable&lt;KeyValuePair&lt;string, T>>.
        /// 2) Traverse that tree depth-first and calculate indices to build the flat, optimized Node tree.
        /// </summary>
        private sealed class Builder {
            /// <summary>Number of children at which they are stored in a hash table.</summary>
            private readonly int _hashingThreshold;

            private readonly TComparer _comparer;

            /// <summary>Set when the last inserted key already had a value.</summary>
            private bool _valueReplaced;

            public Builder(int hashingThreshold, TComparer comparer) {
                _hashingThreshold = hashingThreshold;
                _comparer = comparer;
            }

            public (Node[] finalTree, int nodeCount) Build(IEnumerable<KeyValuePair<string, T>> values) {
                var (buildRootNode, nodeCount) = BuildTempTree(values);
                return ( BuildFinalTree(buildRootNode), nodeCount );
            }

            /// <summary>
            /// Builds a "BuildNode" representation of the tree consisting of BuildNode objects.
            /// The nodes are connected with references instead of indices, so they're easier to handle
            /// in the (very) short term.
            /// </summary>
            public (BuildNode, int nodeCount) BuildTempTree(IEnumerable<KeyValuePair<string, T>> values) {
                BuildNode rootNode = null;
                var workingBuffer = new StringBuilder();

                int count = 0;
                foreach (var (key, value) in values) {
                    if (key == null) {
                        ExceptionHelpers.ThrowInvalidOperation("Key cannot be null.");
                    }

                    if (key.Length == 0) // Special case empty key
                    {
                        // The root node is a "key segment" that ends here.

                        // We can add the value to an existing empty root node, or replace it.
                        if (rootNode != null && rootNode.KeySegment.Length == 0) {
                            rootNode.Value = value;
                        }
                        else {
                            // Otherwise add a new empty root node above the existing tree.
                            rootNode = new BuildNode(string.Empty, value, rootNode, null);
                            count++;
                        }
                    }
                    else {
                        // Build the tree recursively from the root node.

                        // Adding the item may reorder existing nodes, including the first item.
                        // That's why we must start from the root and reassign the reference.

                        _valueReplaced = false;
                        AddItemToTree(ref rootNode, key, value, workingBuffer);
                        if (!_valueReplaced) {
                            count++;
                        }
                    }
                }

                return ( rootNode, count );
            }

            /// <summary>
            /// Builds a "Node" representation of the tree consisting of Node struct in a flat array.
            /// The nodes are connected with indices instead of object references, which are more efficient
            /// at traversing the tree, but make it hard to modify.
            /// </summary>
            public Node[] BuildFinalTree(BuildNode rootNode) {

                void AddRootNode(BuildNode b, List<Node> list) {
                    // Special case. Adding a root node is much simpler than a regular node for multiple reasons.
                    //  1. It has no predecessor, so we don't have to attach anything to it
                    //  2. It can't be in a hash list because of 1 as well.
                    //  3. The first node of our array must be the root node.

                    if (b == null) {
                        return;
                    }

                    if (b.HasSiblings) {
                        if (b.HasValue && b.KeySegment.Length <= 0) {
                            // The root keeps the value of the empty key, its siblings become its children.
                            AddNode(new BuildNode(string.Empty, b.Value, b.Sibling, null), list, allowInPlaceHashMap: true);
                            return;
                        }

                        // Has multiple children, which risks the root being put
                        // at an index other than 0 and means it'll need a node in the list.
                        AddNode(new BuildNode(string.Empty, OptionalValue.None, b, null), list, allowInPlaceHashMap: true);
                        return;
                    }

                    // No sibling, possibility of a single child.
                    // We can simply create a normal node at index 0 and not allocate any other space.
                    // List must be empty at the start so that the root node gets index 0.
                    list.Add(default);

                    AddNodeRecurse(b, list, 0, isTermination: true, allowInPlaceHashMap: true);
                }

                if (rootNode == null) {
                    return EmptyArray<Node>.Instance;
                }

                var array = new List<Node>();
                AddRootNode(rootNode, array);
                return array.ToArray();
            }

            private void AddItemToTree(ref BuildNode currentNode, string remainingKeySuffix, T value, StringBuilder workingBuffer) {
                if (currentNode == null) {
                    // Create a new leaf node
                    currentNode = BuildNode.EndNode(remainingKeySuffix, value);
                    return;
                }

                if (currentNode.KeySegment.Length <= 0) {
                    // Move to this node's child
                    // That way, the empty key is resolved as the "root" node.
                    AddItemToTree(ref currentNode.Child, remainingKeySuffix, value, workingBuffer);
                    return;
                }

                if (TryGetCommonPrefix(currentNode.KeySegment, remainingKeySuffix, workingBuffer, out var commonPrefix)) {
                    if (commonPrefix.Length == currentNode.KeySegment.Length) {
                        // Current key segment is a prefix of the inserted key, no need to split current node
                        if (remainingKeySuffix.Length > commonPrefix.Length) {
                            // Just move to the child node as common prefix detection is already done
                            AddItemToTree(ref currentNode.Child, remainingKeySuffix.Substring(commonPrefix.Length), value, workingBuffer);
                        }
                        else {
                            // Exact same key, replace value and be ready to leave.
                            // Do not alter this node's pointers as we didn't change the structure.
                            _valueReplaced = currentNode.HasValue;
                            currentNode.Value = value;
                        }
                    }
                    else if (commonPrefix.Length == remainingKeySuffix.Length) {
                        // Inserted key is a prefix of the current key segment
                        currentNode.PushSuffixToChild(commonPrefix, value);
                    }
                    else {
                        // Different keys: split the node and combine
                        SplitTreeOnDifferentKeys(ref currentNode, commonPrefix, remainingKeySuffix.Substring(commonPrefix.Length), value, workingBuffer);
                    }
                }
                else {
                    // No common prefix: find the key's place among the siblings, which are sorted by their first character.
                    ref var sibling = ref currentNode;
                    for (; sibling != null; sibling = ref sibling.Sibling) {
                        int cmp = CompareKeySegmentsNotEmpty(remainingKeySuffix, sibling.KeySegment);
                        if (cmp < 0) {
                            // Insert before the first greater sibling to keep the list sorted.
                            sibling = new BuildNode(remainingKeySuffix, value, null, sibling);
                            return;
                        }

                        if (cmp == 0) {
                            AddItemToTree(ref sibling, remainingKeySuffix, value, workingBuffer);
                            return;
                        }
                    }

                    // Append the inserted key at the tail of the sibling list.
                    sibling = BuildNode.EndNode(remainingKeySuffix, value);
                }
            }

            private int CompareKeySegmentsNotEmpty(string x, string y) {
                if (x.Length <= 0) {
                    return y.Length <= 0 ? 0 : -1;
                }
                else if (y.Length <= 0) {
                    return 1;
                }

                return _comparer.Compare(x[0], y[0]);
            }

            private void SplitTreeOnDifferentKeys(ref BuildNode currentNode, string commonPrefix, string remainingKeySuffix, T value, StringBuilder workingBuffer) {
                var newNode = currentNode.SplitKey(commonPrefix.Length);
                var comparison = _comparer.Compare(newNode.KeySegment[0], remainingKeySuffix[0]);
                if (comparison < 0) {
                    // The new key sorts after the existing suffix
                    newNode.Sibling = BuildNode.EndNode(remainingKeySuffix, value);
                    currentNode.Child = newNode;
                }
                else {
                    // The new key sorts before the existing suffix
                    currentNode.Child = new BuildNode(remainingKeySuffix, value, null, newNode);
                }

                currentNode.Value = OptionalValue.None;
                currentNode.KeySegment = commonPrefix;
            }

            /// <summary>
            /// Gets common prefix between two strings.
            /// If no common prefix (first letter differs), the <paramref name="commonPrefix"/> argument is empty and the method returns false.
            /// </summary>
            /// <param name="x">First string</param>
            /// <param name="y">Second string</param>
            /// <param name="workingBuffer">Buffer used to collect the prefix</param>
            /// <param name="commonPrefix">Common prefix of the two strings</param>
            /// <returns>True if x and y have a common prefix, or false with an empty commonPrefix output string</returns>
            private bool TryGetCommonPrefix(string x, string y, StringBuilder workingBuffer, out string commonPrefix) {
                workingBuffer.Clear();
                var shortestLength = x.Length <= y.Length ? x : y;
                for (int i = 0; i < shortestLength.Length; i++) {
                    if (_comparer.Compare(x[i], y[i]) != 0) {
                        break;
                    }

                    workingBuffer.Append(x[i]);
                }

                commonPrefix = workingBuffer.ToString();
                return commonPrefix.Length > 0;
            }

            private int AddNode(BuildNode node, List<Node> list, bool allowInPlaceHashMap = false) {
                if (node == null) {
                    return -1;
                }

                if (node.HasSiblings)
                {
                    return AddNodeSiblings(node, list);
                }

                // A single node is preceded by a termination marker, which bounds the downward search.
                if (list.Count > 0) {
                    list.Add(Node.MakeTermination());
                }

                int index = AddUninitializedNodes(list, 1);
                AddNodeRecurse(node, list, index, isTermination: true, allowInPlaceHashMap: allowInPlaceHashMap);
                return index;
            }

            private void AddNodeRecurse(BuildNode node, List<Node> list, int insertIndex, bool isTermination, bool allowInPlaceHashMap = false) {
                int childSiblingCount = CountSiblings(node.Child);
                if (childSiblingCount <= 0) {
                    list[insertIndex] = node.ToNormalNode(-1, isTermination);
                }

                if (childSiblingCount >= _hashingThreshold) {
                    if (allowInPlaceHashMap) { // The hash table directly follows this node.
                        int hashSize = AddNodeChildHash(node.Child, childSiblingCount, list);
                        list[insertIndex] = node.ToHashRootNode(hashSize, isTermination);
                        return;
                    }

                    // A separate hash root node precedes the hash table.
                    int index = list.Count;
                    list.Add(default);

                    int separateHashSize = AddNodeChildHash(node.Child, childSiblingCount, list);
                    list[index] = Node.MakeHashRoot(string.Empty, separateHashSize, true);
                    list[insertIndex] = node.ToNormalNode(index, isTermination);
                    return;
                }

                int childIndex = AddNode(node.Child, list);
                list[insertIndex] = node.ToNormalNode(childIndex, isTermination);
            }

            private int AddNodeSiblings(BuildNode node, List<Node> list) {
                int count = CountSiblings(node);
                int startIndex = AddUninitializedNodes(list, count);
                int position = 0;
                for (var current = node; current != null; current = current.Sibling) {
                    // The first and last siblings bound the search.
                    AddNodeRecurse(current, list, startIndex + position, isTermination: position == 0 || position + 1 == count);
                    position++;
                }

                // Searches start at the middle of the sibling list.
                return startIndex + count / 2;
            }

            private int AddNodeChildHash(BuildNode node, int siblingCount, List<Node> list) {
                int hashSize = HashMapHelpers.GetPrime(siblingCount);
                int hashStart = AddUninitializedNodes(list, hashSize);
                var nodesByHash = SplitToChildNodes(node, siblingCount, hashSize, out int collisions);

                int collisionIndex = AddUninitializedNodes(list, collisions);
                foreach (var (hash, nodes) in nodesByHash)
                {
                    if (nodes.Count == 1) {
                        // No collisions, the node goes straight into its bucket
                        int childIndex = AddNode(nodes[0].Child, list);
                        list[hashStart + hash] = nodes[0].ToNormalNode(childIndex, isTermination: true);
                    }
                    else {
                        for (int j = 0; j < nodes.Count; j++) {
                            int childIndex = AddNode(nodes[j].Child, list);
                            list[collisionIndex + j] = nodes[j].ToNormalNode(childIndex, isTermination: ( j == 0 || j + 1 == nodes.Count ));
                        }

                        // The bucket points to the middle of the sorted list of colliding nodes.
                        list[hashStart + hash] = Node.MakeCollision(collisionIndex + nodes.Count / 2);
                        collisionIndex += nodes.Count;
                    }
                }

                return hashSize;
            }

            /// <summary>
            /// Groups a sibling list by the hash bucket of each node's first character.
            /// </summary>
            /// <param name="node">First node of the sibling list</param>
            /// <param name="siblingCount">Number of nodes in the sibling list</param>
            /// <param name="hashSize">Number of hash buckets</param>
            /// <param name="collisionCount">Number of nodes in buckets holding more than one node</param>
            /// <returns>The nodes of each used bucket, in sibling order</returns>
            private Dictionary<int, List<BuildNode>> SplitToChildNodes(BuildNode node, int siblingCount, int hashSize, out int collisionCount) {
                collisionCount = 0;
                var nodesByHash = new Dictionary<int, List<BuildNode>>(siblingCount);
                for (var current = node; current != null; current = current.Sibling) {
                    int hash = ( _comparer.GetHashCode(current.KeySegment[0]) & HashCodeMask ) % hashSize;
                    if (nodesByHash.TryGetValue(hash, out var list)) {
                        list.Add(current);
                        if (list.Count == 2) {
                            collisionCount = collisionCount + 2;
                        }
                        else {
                            collisionCount = collisionCount + 1;
                        }
                    }
                    else {
                        nodesByHash[hash] = new List<BuildNode> { current };
                    }
                }

                return nodesByHash;
            }


            internal static int CountSiblings(BuildNode node) {
                int count = 0;
                for (; node != null; node = node.Sibling) {
                    count++;
                }

                return count;
            }

            /// <summary>
            /// Adds count empty nodes to the final tree
            /// </summary>
            internal static int AddUninitializedNodes(List<Node> list, int count) {
                ExceptionHelpers.ThrowIfNegative(count, nameof(count));
                var index = list.Count;
                if (count == 1) {
                    list.Add(default);
                } else if (count > 0) {
                    list.AddRange(Enumerable.Repeat(default(Node), count));
                }

                return index;
            }

            public sealed class BuildNode { // Node for a "raw" in-memory tree
                public string KeySegment;

                // Data
                public OptionalValue Value;
                public BuildNode Child;

                // Next sibling; siblings are sorted by the first character of their key segment
                public BuildNode Sibling;

                public BuildNode(string keySegment, OptionalValue value, BuildNode child, BuildNode sibling) {
                    KeySegment = keySegment;
                    Value = value;
                    Child = child;
                    Sibling = sibling;
                }

                public static BuildNode EndNode(string keySegment, T value) {
                    return new BuildNode(keySegment, value, null, null);
                }

                public bool HasValue => Value.HasValue;
                public bool HasChildren => Child != null;
                public bool HasSiblings => Sibling != null;

                public void PushSuffixToChild(string commonPrefix, OptionalValue value) {
                    Child = SplitKey(commonPrefix.Length);
                    KeySegment = commonPrefix;
                    Value = value;
                }

                public BuildNode SplitKey(int prefixLength, BuildNode sibling = null) {
                    return new BuildNode(KeySegment.Substring(prefixLength), Value, Child, sibling);
                }

                public Node ToNormalNode(int childIndex, bool isTermination) {
                    if (!Value.HasValue) {
                        return Node.MakeNormal(KeySegment, childIndex, isTermination);
                    }

                    return Node.MakeNormal(Value.Value, KeySegment, childIndex, isTermination);
                }

                public Node ToHashRootNode(int hashSize, bool isTermination) {
                    if (!Value.HasValue) {
                        return Node.MakeHashRoot(KeySegment, hashSize, isTermination);
                    }

                    return Node.MakeHashRoot(Value.Value, KeySegment, hashSize, isTermination);
                }

                public override string ToString() {
                    return string.Format("[{0}] {1}", KeySegment, Value);
                }
            }

            public readonly struct OptionalValue {

                public static OptionalValue None { get; } = new OptionalValue(default, false);

                public T Value { get; }
                public bool HasValue { get; }

                private OptionalValue(T value, bool hasValue) {
                    Value = value;
                    HasValue = hasValue;
                }

                public static OptionalValue Some(T value) {
                    return new OptionalValue(value, true);
                }

                public T GetValueOrDefault() {
                    return HasValue ? Value : default;
                }

                public static implicit operator OptionalValue(T value) {
                    return new OptionalValue(value, true);
                }

                public override string ToString() {
                    return HasValue ? Value.ToString() : "<none>";
                }
            }
        }
    }
}
