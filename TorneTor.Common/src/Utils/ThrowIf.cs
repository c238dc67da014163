/*
 * Guard helpers that throw when a value is blank or null; they are split into Property and
 * Argument classes whose blank checks differ only in the exception message.
 */
using System;

namespace TorneTor.Utils {
    public static class ThrowIf {

        public static class Property {

            public static void IsBlank(Object argument, string argumentName) {
                // The argument is cast to String first, so a non-string value throws
                // InvalidCastException; null, empty and whitespace-only strings throw
                // ArgumentException.
                if (String.IsNullOrWhiteSpace((String)argument)) {
                    throw new ArgumentException("Property '" + argumentName + "' is blank");
                }
            }

        }

        public static class Argument {

            public static void IsBlank(Object argument, string argumentName) {
                if (String.IsNullOrWhiteSpace((String)argument)) {
                    throw new ArgumentException("Argument '" + argumentName + "' is blank");
                }
            }


            public static void IsNull(Object argument, string argumentName) {
                if (argument == null) {
                    throw new ArgumentNullException(argumentName);
                }
            }
        }

    }
}
