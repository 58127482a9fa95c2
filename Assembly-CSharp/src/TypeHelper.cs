using System.Collections.Generic;
using System.Reflection;

/// <summary>
/// DotNet type extensions.
/// This class only contains helper methods and refers to the Types in System and System.Reflection.
/// </summary>
internal static class TypeHelper
{
    public readonly static System.Type ObjectType = typeof(object);
    public readonly static System.Type ValueTypeType = typeof(System.ValueType);
    public readonly static System.Type EnumType = typeof(System.Enum);

    /// <summary>
    /// Represents the Nullable&lt;T&gt; type.
    /// </summary>
    public readonly static System.Type NullableType = typeof(System.Nullable<>);

    /// <summary>
    /// Represents the void type.
    /// </summary>
    public readonly static System.Type VoidType = typeof(void);

    /// <summary>
    /// The assembly that defines this type.
    /// </summary>
    public readonly static System.Reflection.Assembly LibraryAssembly = typeof(TypeHelper).Assembly;

    /// <summary>
    /// Gets a value indicating whether the type is a constructed Nullable&lt;T&gt; type.
    /// </summary>
    /// <param name="type">The type to check.</param>
    /// <returns>true if the given type is a constructed Nullable&lt;T&gt; type, otherwise false.</returns>
    public static bool IsNullable(System.Type type) => type.IsGenericType && !type.IsGenericTypeDefinition && type.GetGenericTypeDefinition() == NullableType;

    /// <summary>
    /// Strips every modifier level: int[]*&amp; gives int.
    /// </summary>
    public static System.Type GetRootElementType(System.Type type)
    {
        while (type.HasElementType)
        {
            type = type.GetElementType();
        }

        return type;
    }

    /// <summary>
    /// Gets the element type of the given type unless it is an array.
    /// </summary>
    /// <param name="type">The type that may have an element type.</param>
    /// <returns>The element type, or if no element type exists or the type is an array, the given type.</returns>
    public static System.Type UnwrapElementType(System.Type type)
    {
        // Strips only one level and leaves arrays alone: int** gives int*, int[] stays int[].
        if (type.HasElementType && !type.IsArray)
        {
            type = type.GetElementType();
        }

        return type;
    }

    /// <summary>
    /// Gets the special type modifiers of the given type.
    /// </summary>
    /// <param name="type">The type to process.</param>
    /// <returns>The modifiers in the stack.</returns>
    public static Stack<TypeSpecPart> BuildTypeSpecStack(System.Type type)
    {
        var parts = new Stack<TypeSpecPart>();
        var current = type;

        // Walks from the outermost modifier inward, so the innermost ends on top; ApplyTypeSpec on
        // GetRootElementType(type) rebuilds type. Kinds: 0 array, 1 pointer, 2 by-ref.
        while (true)
        {
            if (current.IsArray)
            {
                parts.Push(new TypeSpecPart
                {
                    Kind = 0,
                    Rank = current.GetArrayRank()
                });
            }
            else if (current.IsByRef)
            {
                parts.Push(new TypeSpecPart
                {
                    Kind = 2
                });
            }
            else
            {
                // Stops at the first type that is none of the three, before GetElementType could
                // return null.
                if (!current.IsPointer)
                {
                    break;
                }

                parts.Push(new TypeSpecPart
                {
                    Kind = 1
                });
            }

            current = current.GetElementType();
        }

        return parts;
    }

    public static Stack<TypeSpecPart> ParseTypeSpec(string typeName)
    {
        int index;
        var parts = new Stack<TypeSpecPart>();
        string name = typeName;

        // Suffixes are read right to left, matching BuildTypeSpecStack: "int[]*" pushes the
        // pointer, then the array. A name without suffixes yields an empty stack.
        while (true)
        {
            if (name.EndsWith("&", System.StringComparison.Ordinal))
            {
                parts.Push(new TypeSpecPart
                {
                    Kind = 2
                });
                name = name.Substring(0, name.Length - 1);
            }
            else if (name.EndsWith("*", System.StringComparison.Ordinal))
            {
                parts.Push(new TypeSpecPart
                {
                    Kind = 1
                });
                name = name.Substring(0, name.Length - 1);
            }
            else if (name.EndsWith("[]", System.StringComparison.Ordinal))
            {
                // Checked before the general bracket case, so "[]" stays a single-dimension
                // vector.
                parts.Push(new TypeSpecPart
                {
                    Kind = 0,
                    Rank = 1
                });
                name = name.Substring(0, name.Length - 2);
            }
            else
            {
                if (!name.EndsWith("]", System.StringComparison.Ordinal))
                {
                    break;
                }

                int rank = 1;
                int openIndex = -1;

                // Only commas may sit between the brackets: "int[,,]" gives rank 3, while "int[5]"
                // or generic arguments such as "[System.Int32]" throw.
                for (index = name.Length - 2; index >= 0; index--)
                {
                    switch (name[index])
                    {
                        case ',':
                            rank++;
                            break;
                        case '[':
                            openIndex = index;
                            // Setting index to -1 ends the scan at the first opening bracket
                            // found.
                            index = -1;
                            break;
                        default:
                            throw new System.InvalidOperationException("Expected a comma or an opening bracket.");
                    }
                }

                if (openIndex < 0)
                {
                    throw new System.InvalidOperationException("The opening bracket is missing.");
                }

                name = name.Substring(0, openIndex);
                parts.Push(new TypeSpecPart
                {
                    Kind = 0,
                    Rank = rank
                });
            }
        }

        return parts;
    }

    public static System.Type ApplyTypeSpec(System.Type type, Stack<TypeSpecPart> parts)
    {
        var current = type;

        // Pops until empty, so the caller's stack is consumed; kinds other than 0, 1 and 2 are
        // skipped.
        while (parts.Count > 0)
        {
            var part = parts.Pop();

            switch (part.Kind)
            {
                case 0:
                    // MakeArrayType(1) would give a rank-1 multidimensional array (int[*]), not
                    // int[], so rank 1 uses the parameterless overload.
                    if (part.Rank == 1)
                    {
                        current = current.MakeArrayType();
                    }
                    else
                    {
                        current = current.MakeArrayType(part.Rank);
                    }

                    break;
                case 2:
                    current = current.MakeByRefType();
                    break;
                case 1:
                    current = current.MakePointerType();
                    break;
            }
        }

        return current;
    }

    /// <summary>
    /// Gets the type code for the given type.
    /// </summary>
    /// <param name="type">The type to get the code for.</param>
    /// <returns>The type code of the given type.</returns>
    public static int GetTypeCode(System.Type type)
    {
        int code;

        // The table wins over the rules below, so string maps to 22 rather than 2.
        if (TypeCodeTable.TypeCodes.TryGetValue(type, out code))
        {
            return code;
        }

        if (type.IsArray)
        {
            return 1;
        }

        // Enums are tested before Nullable; other structs get 4, and anything that is not a value
        // type gets 2.
        if (type.IsValueType)
        {
            if (type.IsSubclassOf(EnumType))
            {
                return 15;
            }

            if (IsNullable(type))
            {
                return 9;
            }

            return 4;
        }

        return 2;
    }

    private static class TypeCodeTable
    {
        /// <summary>
        /// Built once, on first use of TypeCodes, and never modified afterwards, so concurrent
        /// lookups need no lock. A duplicate key would make the type initializer throw.
        /// </summary>
        static TypeCodeTable()
        {
            var codes = new Dictionary<System.Type, int>();
            codes.Add(typeof(object), 8);
            codes.Add(typeof(byte), 21);
            codes.Add(typeof(sbyte), 19);
            codes.Add(typeof(short), 6);
            codes.Add(typeof(int), 16);
            codes.Add(typeof(long), 26);
            codes.Add(typeof(ushort), 25);
            codes.Add(typeof(uint), 10);
            codes.Add(typeof(ulong), 23);
            codes.Add(typeof(nint), 24);
            codes.Add(typeof(nuint), 7);
            codes.Add(typeof(float), 0);
            codes.Add(typeof(double), 14);
            codes.Add(typeof(bool), 20);
            codes.Add(typeof(char), 11);
            codes.Add(typeof(string), 22);
            TypeCodes = codes;
        }
        public readonly static Dictionary<System.Type, int> TypeCodes;
    }
}
