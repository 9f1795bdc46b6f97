using System;
using System.Runtime.CompilerServices;

namespace IxmeRa.KonwersjaRaportow
{
    /// <summary>
    /// Represents a path in Database storage.
    /// </summary>
    internal static class DbPath
    {
        /// <summary>
        /// Character used to separate directory levels in a database path.
        /// </summary>
        private const char DirectorySeparatorChar = '/';

        /// <summary>
        /// Alternate character used to separate directory levels in a database path.
        /// </summary>
        private const char AltDirectorySeparatorChar = '\\';
        /// <summary>
        /// Separator used to separate directory levels in a database path, as a string.
        /// </summary>
        private const string DirectorySeparatorAsString = "/";

        /// <summary>
        /// Both '/' and '\' count as separators in every method of this class.
        /// </summary>
        internal static bool IsSeparator(char c)
        {
            return c == DirectorySeparatorChar || c == AltDirectorySeparatorChar;
        }

        /// <summary>
        /// Turns every '\' into '/'; the path must not be null.
        /// </summary>
        public static string Normalize(string path)
        {
            return path.Replace(AltDirectorySeparatorChar, DirectorySeparatorChar);
        }

        /// <summary>
        /// Scans from the end and returns true at the first separator found, so "a/b" is true and
        /// "ab" is false.
        /// </summary>
        public static bool HasDirectorySeparator(string path)
        {
            if (path == null)
                throw new ArgumentNullException(nameof(path));

            // An empty path skips the loop and returns false.
            int index = path.Length;
            while (--index >= 0)
                if (IsSeparator(path[index]))
                    return true;

            return false;
        }

        /// <summary>
        /// Creates the database path.
        /// </summary>
        /// <param name="directory">The database directory path.</param>
        /// <param name="filename">The filename.</param>
        /// <returns>The database path</returns>
        public static string Combine(string directory, string filename)
        {
            if (filename == null)
                throw new ArgumentNullException(nameof(filename));
            if (string.IsNullOrEmpty(directory))
                return filename;
            // A trailing separator is not doubled: ("a/", "b") gives "a/b", and ("a", "b") gives
            // "a/b" too. An empty or null directory returns filename unchanged.
            if (IsSeparator(directory[directory.Length - 1]))
                return directory + filename;
            return directory + DirectorySeparatorChar + filename;
        }

        public static string GetExtension(string path)
        {
            if (path == null)
                throw new ArgumentNullException(nameof(path));

            // The scan stops at the last separator, so a dot in a folder name is not taken as an
            // extension: "x.d/f" gives "".
            for (int index = path.Length - 1; index >= 0; --index)
            {
                var c = path[index];
                // The extension keeps its dot: "a/f.repx" gives ".repx".
                if (c == '.')
                    return path.Substring(index);
                if (IsSeparator(c))
                    break;
            }
            return string.Empty;
        }

        public static bool HasExtension(string path)
        {
            if (path == null)
                throw new ArgumentNullException(nameof(path));

            for (int index = path.Length - 1; index >= 0; --index)
            {
                var c = path[index];
                // A trailing dot does not count as an extension: "f." gives false, while
                // GetExtension("f.") gives ".".
                if (c == '.')
                    return index != (path.Length - 1);
                if (IsSeparator(c))
                    break;
            }
            return false;
        }

        public static string ChangeExtension(string path, string extension)
        {
            if (path == null)
                throw new ArgumentNullException(nameof(path));

            for (int index = path.Length - 1; index >= 0; --index)
            {
                var c = path[index];
                if (c == '.')
                {
                    // Only the last extension is removed: "a.b.c" becomes "a.b" before the new one
                    // is added.
                    path = path.Substring(0, index);
                    break;
                }
                if (IsSeparator(c))
                    break;
            }
            // A null extension just removes the old one; an empty one leaves a trailing dot ("f.x"
            // with "" gives "f."); a missing dot is added ("repx" gives ".repx").
            if (extension != null)
            {
                if (extension.Length == 0 || extension[0] != '.')
                    path = path + '.' + extension;
                else
                    path = path + extension;
            }
            return path;
        }

        /// <summary>
        /// Returns the last segment of the database (or file) path.
        /// </summary>
        /// <param name="path">The database path.</param>
        /// <returns>
        /// The last path segment of the database.
        /// </returns>
        /// <exception cref="System.ArgumentNullException">
        /// The <paramref name="path">path</paramref> parameter is <c>null</c>.
        /// </exception>
        public static string GetFileName(string path)
        {
            if (path == null)
                throw new ArgumentNullException(nameof(path));

            for (int index = path.Length - 1; index >= 0; --index)
            {
                var c = path[index];
                // Returns everything after the last separator; a path ending in a separator gives
                // "", and one with no separator comes back whole.
                if (IsSeparator(c))
                    return path.Substring(index + 1);
            }
            return path;
        }

        /// <summary>
        /// Gets the directory name of the specified database (or file) path.
        /// </summary>
        /// <param name="path">The database path.</param>
        /// <returns>
        /// The database directory name or <see cref="F:System.String.Empty"/> if no directory specified.
        /// </returns>
        /// <exception cref="System.ArgumentNullException">
        /// The <paramref name="path">path</paramref> parameter is <c>null</c>.
        /// </exception>
        public static string GetDirectoryName(string path)
        {
            if (path == null)
                throw new ArgumentNullException(nameof(path));

            for (int index = path.Length - 1; index >= 0; --index)
            {
                var c = path[index];
                // Returns the part before the last separator, so "a/b/" gives "a/b" and "/x" gives
                // "".
                if (IsSeparator(c))
                    return path.Substring(0, index);
            }
            return string.Empty;
        }

        /// <summary>
        /// Gets the part of the path value which lays after directory parameter.
        /// </summary>
        /// <param name="path">The database path.</param>
        /// <param name="directory">The directory path.</param>
        /// <returns>
        /// Returns <c>null</c> if path's value does not start with directory's value. When directory's value and
        /// path's value are the same, <see cref="F:System.String.Empty"/> is returned.
        /// </returns>
        public static string GetSuffix(string path, string directory)
        {
            var result = StartsWith(path, directory);
            if (!result)
                return null;

            // One trailing separator on the directory is ignored. For ("a/b/c", "a/b/") the length
            // is 3, so the result is "c".
            int length = LengthWithoutTrailingSeparator(directory);
            // StartsWith has already ensured that path[length] is a separator whenever the path is
            // longer, so length + 1 skips that separator.
            if (path.Length > length)
                return path.Substring(length + 1);
            return string.Empty;
        }

        /// <summary>
        /// Determines whether the path starts with the specified directory.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <param name="directory">The directory.</param>
        /// <returns></returns>
        public static bool StartsWith(string path, string directory)
        {
            if (path == null)
                throw new ArgumentNullException(nameof(path));
            if (directory == null)
                throw new ArgumentNullException(nameof(directory));

            int directoryLength = LengthWithoutTrailingSeparator(directory);
            int pathLength = path.Length;
            // An empty directory never matches, so "" or "/" as the directory gives false and
            // GetSuffix gives null.
            if (pathLength == 0 || (directoryLength == 0 || pathLength < directoryLength))
                return false;
            // sprawdzenie katalogow
            int i = 0;
            while (i < directoryLength)
            {
                if (!CharEquals(path[i], directory[i]))
                    return false;
                i++;
            }
            // jesli dlugi katalog jest rowny, to zwracamy true
            if (pathLength <= directoryLength)
                return true;
            // sprawdzenie, czy ostatni znak jest znakiem ogranicznika katalogow '/'
            return IsSeparator(path[i]);
        }

        /// <summary>
        /// Determines whether the end of a specified path matches a specified suffix.
        /// </summary>
        /// <param name="path">The database path.</param>
        /// <param name="suffix">The suffix path to match.</param>
        /// <returns>
        ///   <c>true</c> if <paramref name="path"/> ends with <paramref name="suffix"/> and
        ///   <c>false</c> otherwise.
        /// </returns>
        /// <exception cref="System.ArgumentNullException">
        /// <paramref name="path"/> or <paramref name="suffix"/> is <c>null</c>.
        /// </exception>
        public static bool EndsWith(string path, string suffix)
        {
            if (path == null)
                throw new ArgumentNullException(nameof(path));
            if (suffix == null)
                throw new ArgumentNullException(nameof(suffix));

            int pathIndex = path.Length;
            int suffixIndex = suffix.Length;
            // Empty arguments never match, even though "" would end any string.
            if (pathIndex < suffixIndex || (pathIndex == 0 || suffixIndex == 0))
                return false;
            while (--suffixIndex >= 0)
            {
                --pathIndex;
                if (!CharEquals(path[pathIndex], suffix[suffixIndex]))
                    return false;
            }
            // Whole segments only: "x/ab" ends with "ab" and with "/ab", but "xab" does not end
            // with "ab".
            return IsSeparator(suffix[0]) || (pathIndex == 0 || IsSeparator(path[pathIndex - 1]));
        }

        /// <summary>
        /// Returns the length of the specified path after trailing directory separator
        /// characters have been trimmed.
        /// </summary>
        /// <param name="directory">The directory path from which any trailing directory separator characters will be removed.</param>
        /// <returns>The length of the normalized <paramref name="directory"/> path.</returns>
        private static int LengthWithoutTrailingSeparator(string directory)
        {
            // Only one trailing separator is removed: "a//" gives length 2.
            int length = directory.Length;
            if (length > 0 && IsSeparator(directory[length - 1]))
                return length - 1;
            return length;
        }

        /// <summary>
        /// Provides case-insensitive equality comparer for database directory and subdirectory names (exluding document name).
        /// </summary>
        /// <param name="a">The first character to take into consideration.</param>
        /// <param name="b">The second character to take into consideration.</param>
        /// <returns>
        ///   <c>true</c> if the both characters are equal regardless of its case sensitivity,
        ///   <c>false</c> otherwise.
        /// </returns>
        private static bool CharEquals(char a, char b)
        {
            // Case is ignored, and '/' and '\' count as equal, so "A\b" matches "a/B".
            return (a == b) || ((char.ToLowerInvariant(a) == char.ToLowerInvariant(b)) || (IsSeparator(a) && IsSeparator(b)));
        }
    }
}
