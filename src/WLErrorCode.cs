/*
 * Defines a closed set of named error codes as shared static instances, with a name-to-instance
 * registry filled in the static constructor. valueOf looks codes up by name, returning the shared
 * instance for known names so they compare equal by reference to the static fields. toString
 * returns the name and getDescription the human-readable text. The constructor is private, so new
 * codes can appear only through the static fields or valueOf's fallback.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace IBM.Fenmeto
{
    public class WLErrorCode
    {
        /// <summary>
        /// A collection of errors. 
        /// </summary>
 
        // General Errors
        public static readonly WLErrorCode UNEXPECTED_ERROR = new WLErrorCode("UNEXPECTED_ERROR",
                    "Unexpected errorCode occurred. Please try again.");
        public static readonly WLErrorCode REQUEST_TIMEOUT = new WLErrorCode("REQUEST_TIMEOUT",
                    "Request timed out.");
        public static readonly WLErrorCode UNRESPONSIVE_HOST = new WLErrorCode("UNRESPONSIVE_HOST",
                    "The service is currently not available.");

        // Adapter Errors
        public static readonly WLErrorCode PROCEDURE_ERROR = new WLErrorCode("PROCEDURE_ERROR",
                    "Procedure invocation errorCode.");
        public static readonly WLErrorCode PROCEDURE_PROTECTED_ERROR = new WLErrorCode(
                    "PROCEDURE_PROTECTED_ERROR", "Procedure is protected.");

        // Auth Errors
        public static readonly WLErrorCode APP_VERSION_ACCESS_DENIAL = new WLErrorCode(
                    "APP_VERSION_ACCESS_DENIAL", "Application version denied.");
        public static readonly WLErrorCode APP_VERSION_ACCESS_NOTIFY = new WLErrorCode(
                    "APP_VERSION_ACCESS_NOTIFY", "Notify application version changed.");
        public static readonly WLErrorCode AUTHORIZATION_FAILURE = new WLErrorCode("AUTHORIZATION_FAILURE", "Failure during authorizatation sequence.");

        // list of possible error strings
        private static Dictionary<String, WLErrorCode> errorCodes = new Dictionary<String, WLErrorCode>(); // <String, WLErrorCode> 

        /// <summary>
        /// Static field initializers run before this body, so every instance exists when it is
        /// added.
        /// </summary>
        static WLErrorCode() {
            // Each key must match the name passed to that code's constructor; otherwise valueOf
            // would not find it under its own name.
            errorCodes.Add("UNEXPECTED_ERROR",UNEXPECTED_ERROR);
            errorCodes.Add("REQUEST_TIMEOUT",REQUEST_TIMEOUT);
            errorCodes.Add("UNRESPONSIVE_HOST",UNRESPONSIVE_HOST);
            errorCodes.Add("PROCEDURE_ERROR",PROCEDURE_ERROR);
            errorCodes.Add("PROCEDURE_PROTECTED_ERROR",PROCEDURE_PROTECTED_ERROR);
            errorCodes.Add("APP_VERSION_ACCESS_DENIAL",APP_VERSION_ACCESS_DENIAL);
            errorCodes.Add("APP_VERSION_ACCESS_NOTIFY" , APP_VERSION_ACCESS_NOTIFY);
            errorCodes.Add("AUTHORIZATION_FAILURE", AUTHORIZATION_FAILURE);

        }

        /// <summary>
        /// Text for display; empty for codes created by valueOf from an unknown name.
        /// </summary>
        private readonly String description;
        /// <summary>
        /// The lookup key and the value returned by toString, for example "REQUEST_TIMEOUT".
        /// </summary>
        private readonly String name;

        private WLErrorCode(String name, String description) {
            this.description = description;
            this.name = name;
        }

        /// <summary>
        /// Get the description of the error
        /// </summary>
        /// <returns>Description of the error.</returns>
        public String getDescription() {
            return description;
        }

        /// <summary>
        /// For example, valueOf("PROCEDURE_ERROR") returns the PROCEDURE_ERROR field itself.
        /// valueOf("FOO") builds a new, unregistered instance named "FOO" with an empty
        /// description, so each such call returns a different object that equals none of the static
        /// fields.
        /// </summary>
        public static WLErrorCode valueOf(String errorCode) {
            if (errorCodes.Keys.Contains(errorCode)) {
                return errorCodes[errorCode];
            }
            // unknown error
            return new WLErrorCode(errorCode, "");
        }

        /// <summary>
        /// This Java-style method does not override object.ToString, so ToString() and string
        /// interpolation give the type name, not the code name.
        /// </summary>
        public String toString() {
            return name;
        }
    }
}
