using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using JetBrains.Annotations;

#region

#endregion

// ReSharper disable once CheckNamespace
public static class StringExtensions {
    /// <summary>
    /// The annotation tells analysers that a false result means value is not null.
    /// </summary>
    [ContractAnnotation( "value:null => true" )]
    public static bool IsNullOrEmpty( [CanBeNull] this string value ) {
        bool empty = string.IsNullOrEmpty( value );
        return empty;
    }

    /// <summary>
    /// Returns whenNull for both null and empty input.
    /// </summary>
    public static string IfNotNullOrEmpty( [CanBeNull] this string value, [NotNull] string whenNull ) {
        string output = value.IsNullOrEmpty() ? whenNull : value;
        return output;
    }

    /// <summary>
    /// Returns true if the string contains the specified word
    /// </summary>
    /// <param name="source"></param>
    /// <param name="stringOrCharToCheckFor"></param>
    /// <param name="comparison"></param>
    /// <returns></returns>
    public static bool Contains( this string source, string stringOrCharToCheckFor, StringComparison comparison ) {
        // A null source or null search text gives false instead of throwing.
        bool doesContain = source != null && null != stringOrCharToCheckFor && source.IndexOf( stringOrCharToCheckFor, comparison ) >= 0;
        return doesContain;
    }

    /// <summary>
    /// Copies a string into a read-only SecureString, or returns null for a null or empty string.
    /// </summary>
    /// <param name="encryptedKey"></param>
    /// <returns></returns>
    public static SecureString ToSecureString( this string encryptedKey ) {
        // Null and empty input both return null, so callers must handle a null result.
        SecureString output;
        if ( string.IsNullOrEmpty( encryptedKey ) )
            output = null;
        else {
            output = new SecureString();
            foreach ( char c in encryptedKey )
                output.AppendChar( c );

            // Making the string read-only prevents later appends to the secret.
            output.MakeReadOnly();
        }

        return output;
    }

    [NotNull]
    public static string ToInsecureString( this SecureString insecureString ) {
        // The BSTR holds the secret unprotected; the finally block frees it even if the conversion
        // throws.
        IntPtr valuePtr = Marshal.SecureStringToBSTR( insecureString );
        try {
            return Marshal.PtrToStringBSTR( valuePtr );
        } finally {
            Marshal.FreeBSTR( valuePtr );
        }
    }

    /// <summary>
    /// Returns true if the file is on a network drive.
    /// </summary>
    /// <param name="relativeFilepath"></param>
    /// <returns></returns>
    public static bool IsUnc( this string relativeFilepath ) {
        // Only the two leading backslashes are checked, so a mapped drive letter returns false.
        bool isUnc = relativeFilepath != null && relativeFilepath.StartsWith( @"\\" );
        return isUnc;
    }

    /// <summary>
    /// Null, empty and whitespace-only all give true; for "" the loop runs zero times.
    /// </summary>
    public static bool IsNullOrWhiteSpace( this string s ) {
        if ( s == null )
            return true;

        for ( int n = 0; n < s.Length; n++ )
            if ( !char.IsWhiteSpace( s[n] ) )
                return false;

        return true;
    }

    /// <summary>
    /// Substring extended method, similar in operation
    /// to mid$ VB function. No ArgumentOutOfRange exceptions
    /// thrown by a call to this function.
    /// </summary>
    /// <param name="word"></param>
    /// <param name="beginIndex"></param>
    /// <param name="endIndex"></param>
    /// <returns></returns>
    /// <exception cref="NullReferenceException">
    /// Thrown when word is null or empty.
    /// </exception>
    /// <exception cref="ArgumentOutOfRangeException">
    /// Thrown when beginIndex is greater than the length of the word.
    /// </exception>
    public static string SubstringEx( this string word, int beginIndex, int endIndex ) {
        // Example: "abcdef".SubstringEx(2, 10) returns "cdef", because 2 + 10 exceeds 6 and the
        // length is clamped to 6 - 2 = 4.
        if ( string.IsNullOrEmpty( word ) )
            throw new NullReferenceException( @"The word provided to Substring is either null or an empty string" );

        // A beginIndex equal to the length passes this check and yields an empty string.
        if ( beginIndex > word.Length )
            throw new ArgumentOutOfRangeException( "beginIndex" );

        string output = word.Substring( beginIndex, ( beginIndex + endIndex ) > word.Length ? word.Length - beginIndex : endIndex );
        return output;
    }

    public static string TruncateLongString( this string str, int maxLength ) {
        // The appended dots make the result up to maxLength + 3 characters long; for example,
        // "abcdef" with 3 gives "abc...".
        string output = maxLength < str.Length ? string.Format( @"{0}...", str.Substring( 0, maxLength ) ) : str;
        return output;
    }

    /// <summary>
    /// Example: "aXbx" with "x", "-" and OrdinalIgnoreCase gives "a-b-".
    /// </summary>
    public static string Replace( this string str, string oldValue, string newValue, StringComparison comparison ) {
        StringBuilder sb = new StringBuilder();

        int previousIndex = 0;
        int index = str.IndexOf( oldValue, comparison );
        while ( index != -1 ) {
            sb.Append( str.Substring( previousIndex, index - previousIndex ) );
            sb.Append( newValue );
            // The search resumes after the replaced match, so text inserted by newValue is never
            // matched again.
            index += oldValue.Length;

            previousIndex = index;
            index = str.IndexOf( oldValue, index, comparison );
        }
        sb.Append( str.Substring( previousIndex ) );

        return sb.ToString();
    }

    /// <summary>
    /// Wrapper on the basic .net ".Equals" for strings to reduce boilerplating
    /// </summary>
    /// <param name="str"></param>
    /// <param name="value"></param>
    /// <returns></returns>
    public static bool EqualsOrdinalNoCase( this string str, string value ) {
        bool output;
        // Two nulls are equal; a single null is not equal to anything.
        if ( str == null && value == null )
            output = true;
        else if ( str == null || value == null )
            output = false;
        else
            output = str.Equals( value, StringComparison.OrdinalIgnoreCase );

        return output;
    }

    /// <summary>
    /// Returns true if the string is not null, empty or whitespace only.
    /// </summary>
    /// <param name="text"></param>
    /// <returns></returns>
    public static bool IsSet( this string text ) {
        bool output = !string.IsNullOrWhiteSpace( text );
        return output;
    }

    /// <summary>
    /// Performs a string.Equals(value,StringComparison.OrdinalIgnoreCase) 
    /// </summary>
    /// <param name="input"></param>
    /// <param name="comparingString"></param>
    /// <returns></returns>
    public static bool EqualsCio( this string input, string comparingString ) {
        // string.Equals already treats two nulls as equal and a single null as unequal.
        bool output = string.Equals( input, comparingString, StringComparison.OrdinalIgnoreCase );
        return output;
    }

    /// <summary>
    /// Performs a string.Equals(value,StringComparison.InvariantCultureIgnoreCase) 
    /// </summary>
    /// <param name="input"></param>
    /// <param name="comparingString"></param>
    /// <returns></returns>
    public static bool EqualsCii( this string input, string comparingString ) {
        bool output = string.Equals( input, comparingString, StringComparison.InvariantCultureIgnoreCase );
        return output;
    }

    /// <summary>
    /// Performs a string.StartsWith(value,StringComparison.InvariantCultureIgnoreCase) 
    /// </summary>
    /// <param name="input"></param>
    /// <param name="comparingString"></param>
    /// <returns></returns>
    public static bool StartsWithCii( this string input, string comparingString ) {
        // Null input gives false.
        bool output = input != null && input.StartsWith( comparingString, StringComparison.InvariantCultureIgnoreCase );
        return output;
    }

    /// <summary>
    /// Appends a Directory Separator character to the end of a string if it does not finish with one.
    /// </summary>
    /// <param name="inputDirectoryName"></param>
    /// <returns></returns>
    public static string AppendDirectorySeparator( this string inputDirectoryName ) {
        string directoryName;
        // Null and empty input are returned as they are instead of becoming a bare separator.
        if ( string.IsNullOrEmpty( inputDirectoryName ) )
            directoryName = inputDirectoryName;
        else if ( inputDirectoryName[inputDirectoryName.Length - 1] == Path.DirectorySeparatorChar ) {
            directoryName = inputDirectoryName;
        } else
            directoryName = inputDirectoryName + Path.DirectorySeparatorChar;

        return directoryName;
    }

    /// <summary>
    /// Similar to VB's Right function. Turns 'test\string' into 'string' if '6' is used as the number of characters to return.
    /// </summary>
    /// <param name="inputstring">The string you want to affect.</param>
    /// <param name="numberOfCharacters">The numbers of characters you want it to trim down to.</param>
    /// <returns></returns>
    public static string Right( this string inputstring, int numberOfCharacters ) {
        string result;
        // Shorter strings come back whole; for example, "ab".Right(5) is "ab".
        if ( inputstring.Length < numberOfCharacters )
            result = inputstring;
        else {
            result = inputstring.Substring( inputstring.Length - numberOfCharacters, numberOfCharacters );
        }

        return result;
    }

    /// <summary>
    /// If the object passed in is not null or empty string, calls string.Format with the given parameters. Otherwise, returns the string unmodified.
    /// </summary>
    /// <param name="format">The string to apply formatting to</param>
    /// <param name="args">The parameters required by string.Format</param>
    /// <returns>String after apply the given formatting</returns>
    [StringFormatMethod( "format" )]
    public static string F( [CanBeNull] this string format, [NotNull] params object[] args ) {
        // A null or empty format is returned without calling string.Format, so args are not
        // checked in that case.
        string formattedString = string.IsNullOrEmpty( format ) ? format : string.Format( format, args );
        return formattedString;
    }

    /// <summary>
    /// Escape { and } symbols in string
    /// </summary>
    /// <param name="str">The string with symbol escaping</param>
    /// <returns>escaped string</returns>
    [NotNull]
    public static string EscapeCharsForFormatting( [CanBeNull] this string str ) {
        // "a{0}" becomes "a{{0}}", which string.Format prints as "a{0}".
        string escapedString = str.IsNullOrEmpty() ? str : str.Replace( "{", "{{" ).Replace( "}", "}}" );
        return escapedString;
    }

    /// <summary>
    /// Returns the result of calling ToString or returns String.Empty if the object is null
    /// </summary>
    /// <param name="obj">The object to test</param>
    /// <returns>The result of calling ToString</returns>
    public static string ToStringOrEmpty( [CanBeNull] this object obj ) {
        string output = obj == null ? string.Empty : obj.ToString();
        return output;
    }

    // inlined simple calls
    public static string[] Split( this string str, int count, params char[] separator ) {
        return str.Split( separator, count );
    }

    public static string[] Split( this string str, StringSplitOptions options, params string[] separator ) {
        return str.Split( separator, options );
    }

    public static string[] Split( this string str, params string[] separator ) {
        return str.Split( separator, StringSplitOptions.None );
    }

    public static string[] Split( this string str, StringSplitOptions options, params char[] separator ) {
        return str.Split( separator, options );
    }

    public static int CompareTo( [NotNull] this string s, string value, StringComparison comparison ) {
        int output = string.Compare( s, value, comparison );
        return output;
    }

    /// <summary>
    /// Uses the "F" format with the digit count as decimal places in the current culture; for
    /// example, 3.14159 with 2 gives "3.14", or "3,14" where the comma is the decimal separator.
    /// </summary>
    public static string ToStringN( this double number, int significantDigits ) {
        int digitsAfterPoint = significantDigits;

        string output = number.ToString( @"F" + digitsAfterPoint.ToString( System.Globalization.CultureInfo.CurrentCulture ), System.Globalization.CultureInfo.CurrentCulture );
        return output;
    }

    public static string ToStringN( this decimal number, int significantDigits ) {
        int digitsAfterPoint = significantDigits;

        string output = number.ToString( @"F" + digitsAfterPoint.ToString( System.Globalization.CultureInfo.CurrentCulture ), System.Globalization.CultureInfo.CurrentCulture );
        return output;
    }

    /// <summary>
    /// For an int the decimal places are zeros; for example, 5 with 2 gives "5.00".
    /// </summary>
    public static string ToStringN( this int number, int significantDigits ) {
        int digitsAfterPoint = significantDigits;
        string output = number.ToString( @"F" + digitsAfterPoint.ToString( System.Globalization.CultureInfo.CurrentCulture ), System.Globalization.CultureInfo.CurrentCulture );
        return output;
    }

    /// <summary>
    /// Escape { and } symbols in string
    /// </summary>
    /// <param name="str">The string with { } to escape</param>
    /// <returns>The string with escaped symbols</returns>
    [NotNull]
    public static string EscapeBraces( [NotNull] this string str ) {
        string output = str.Replace( "{", "{{" ).Replace( "}", "}}" );
        return output;
    }
}
