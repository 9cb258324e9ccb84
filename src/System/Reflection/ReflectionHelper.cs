using System;
using System.Linq;
using System.Reflection;

namespace System.Reflection {
    /// <summary>
    /// Loads types and calls methods by name; lookups return null or default(T) instead of
    /// throwing.
    /// </summary>
    internal static class ReflectionHelper {
        /// <summary>
        /// Load a type from the calling assembly or, if it is not found there,
        /// from the assembly at the given path, the executing assembly or the entry assembly
        /// </summary>
        /// <param name="assembly"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        public static Type LoadType( string assembly, string type ) {
            Type loadedType = null;

            // The sources are tried in turn and the first assembly that yields the type wins.
            if ( !TryLoadTypeFromAssembly( Assembly.GetCallingAssembly(), assembly, ref loadedType ) )
                if ( !TryLoadAssemblyFromPath( type, assembly, ref loadedType ) )
                    if ( !TryLoadTypeFromAssembly( Assembly.GetExecutingAssembly(), assembly, ref loadedType ) )
                        TryLoadTypeFromAssembly( Assembly.GetEntryAssembly(), assembly, ref loadedType );

            return loadedType;
        }

        /// <summary>
        /// Any load failure counts as not found.
        /// </summary>
        private static bool TryLoadAssemblyFromPath( string assemblyPath, string typeName, ref Type type ) {
            bool loaded;
            try {
                loaded = TryLoadTypeFromAssembly( Assembly.LoadFrom( assemblyPath ), typeName, ref type );
            } catch {
                loaded = false;
            }

            return loaded;
        }

        private static bool TryLoadTypeFromAssembly( Assembly assembly, string typeName, ref Type loadedType ) {
            if ( assembly != null ) {
                try {
                    // throwOnError is false and the lookup is case-sensitive, so a missing type
                    // gives null.
                    loadedType = assembly.GetType( typeName, false, false );

                    if ( loadedType != null )
                        return true; //we found the type
                } catch {
                     // ignored
                }
            }

            return false;
        }

        public static T InvokeMethod<T>( Type type, string methodName, params object[] args ) {
            return InvokeMethod<T>( Activator.CreateInstance( type ), methodName, args );
        }

        public static T InvokeMethod<T>( Type type, object[] constructorArgs, string methodName, params object[] args ) {
            return InvokeMethod<T>( Activator.CreateInstance( type, constructorArgs ), methodName, args );
        }

        public static T InvokeMethod<T>( object instance, string methodName, params object[] args ) {
            // A null argument is matched as object, so a method whose parameter has a more
            // specific type is not found for a null argument.
            Type[] rgTypes = args == null || args.Length == 0 ? Type.EmptyTypes : Array.ConvertAll( args, o => o == null ? typeof( object ) : o.GetType() );

            return InvokeMethod<T>( instance, methodName, rgTypes, args );
        }

        public static T InvokeMethod<T>( object instance, string methodName, Type[] rgTypes, object[] args ) {
            if ( instance != null ) {
                // Looks up a public method by exact signature; if none matches, default(T) is
                // returned.
                MethodInfo method = instance.GetType().GetMethod( methodName, rgTypes );
                if ( method != null ) {
                    // A result that already is a T is returned as it is; otherwise a null result
                    // converts to null for reference types and throws for value types.
                    object value = method.Invoke( instance, args );
                    return value is T ? ( T )value : ( T )Convert.ChangeType( value, typeof( T ) );
                }
            }

            return default(T);
        }
    }
}
