/*
 * Translates an msiexec exit code into a description plus two hints: whether the installation
 * source should be recached, and whether a reboot is needed. MsiErrorCodeInfo carries these three
 * values. MsiExecErrorCodeHelper holds a fixed table from MsiExecErrorCodes members to such
 * objects, built once when the class is first used and only read afterwards. GetMsiErrorCodeInfo
 * is the only way in. It takes a raw int, checks that the enum names that value, casts it, and
 * returns the table entry for that member. Unnamed values give null instead of an exception.
 */
using System.Collections.Generic;

namespace PME.Core.ErrorHandler
{
    using System;

    /// <summary>
    /// Contains more information about an msiexec error code.
    /// Description - Short explanation of the error code.
    /// Recache - indicates, if the installation source must be recached to fix the error.
    /// Reboot - indicates, if a reboot is required to fix the error.
    /// </summary>
    public class MsiErrorCodeInfo
    {
        /// <summary>
        /// Each entry in the table starts with the constant's own name, followed by a one-line
        /// explanation. For example, "ERROR_INVALID_DATA The data is invalid." Callers therefore
        /// get both the symbolic name and the text from this one string. A new instance that sets
        /// nothing leaves this null.
        /// </summary>
        public String Description { get; set; }
        /// <summary>
        /// Defaults to false. Only five entries set it: ERROR_INVALID_DATA,
        /// ERROR_BAD_CONFIGURATION, ERROR_INSTALL_SOURCE_ABSENT, ERROR_INSTALL_PACKAGE_OPEN_FAILED
        /// and ERROR_INSTALL_PACKAGE_INVALID. These are the codes where the package or its source
        /// could not be used. For example, a code found as ERROR_INSTALL_SOURCE_ABSENT yields
        /// Recache true and Reboot false. No entry sets both Recache and Reboot.
        /// </summary>
        public bool Recache { get; set; }
        /// <summary>
        /// Defaults to false. Only three entries set it: ERROR_SUCCESS_REBOOT_INITIATED,
        /// ERROR_SUCCESS_REBOOT_REQUIRED and ERROR_FAIL_REBOOT_REQUIRED. Two of these are success
        /// codes, so Reboot being true says nothing about whether the install failed. Callers that
        /// need success or failure must check the code itself, not this flag.
        /// </summary>
        public bool Reboot { get; set; }
    }

    /// <summary>
    /// Provides more information about an msiexec error code.
    /// </summary>
    public static class MsiExecErrorCodeHelper
    {
        /// <summary>
        /// This dicitionary contains the error codes for msiexec.exe as described in
        /// http://msdn.microsoft.com/en-us/library/windows/desktop/aa376931(v=vs.85).aspx
        /// </summary>
        private static readonly Dictionary<MsiExecErrorCodes, MsiErrorCodeInfo> CodeInfos =
            new Dictionary<MsiExecErrorCodes, MsiErrorCodeInfo>
                {
                    {
                        MsiExecErrorCodes.ERROR_SUCCESS, new MsiErrorCodeInfo()
                                                                  {
                                                                      Description =
                                                                          "ERROR_SUCCESS The action completed successfully."
                                                                  }
                    },
                    {
                        MsiExecErrorCodes.ERROR_INVALID_DATA, new MsiErrorCodeInfo()
                                                                  {
                                                                      Recache = true,
                                                                      Description =
                                                                          "ERROR_INVALID_DATA The data is invalid."
                                                                  }
                    },
                    {
                        MsiExecErrorCodes.ERROR_INVALID_PARAMETER, new MsiErrorCodeInfo()
                                                                       {
                                                                           Description =
                                                                               "ERROR_INVALID_PARAMETER One of the parameters was invalid."
                                                                       }
                    },
                    {
                        MsiExecErrorCodes.ERROR_CALL_NOT_IMPLEMENTED, new MsiErrorCodeInfo()
                                                                          {
                                                                              Description =
                                                                                  "ERROR_CALL_NOT_IMPLEMENTED This value is returned when a custom action attempts to call a function that cannot be called from custom actions. The function returns the value ERROR_CALL_NOT_IMPLEMENTED. Available beginning with Windows Installer version 3.0."
                                                                          }
                    },
                    {
                        MsiExecErrorCodes.ERROR_APPHELP_BLOCK, new MsiErrorCodeInfo()
                                                                   {
                                                                       Description =
                                                                           "ERROR_APPHELP_BLOCK If Windows Installer determines a product may be incompatible with the current operating system, it displays a dialog box informing the user and asking whether to try to install anyway. This error code is returned if the user chooses not to try the installation."
                                                                   }
                    },
                    {
                        MsiExecErrorCodes.ERROR_INSTALL_SERVICE_FAILURE, new MsiErrorCodeInfo()
                                                                             {
                                                                                 Description =
                                                                                     "ERROR_INSTALL_SERVICE_FAILURE The Windows Installer service could not be accessed. Contact your support personnel to verify that the Windows Installer service is properly registered."
                                                                             }
                    },
                    {
                        MsiExecErrorCodes.ERROR_INSTALL_USEREXIT, new MsiErrorCodeInfo()
                                                                      {
                                                                          Description =
                                                                              "ERROR_INSTALL_USEREXIT The user cancels installation."
                                                                      }
                    },
                    {
                        MsiExecErrorCodes.ERROR_INSTALL_FAILURE, new MsiErrorCodeInfo()
                                                                     {
                                                                         Description =
                                                                             "ERROR_INSTALL_FAILURE A fatal error occurred during installation."
                                                                     }
                    },
                    {
                        MsiExecErrorCodes.ERROR_INSTALL_SUSPEND, new MsiErrorCodeInfo()
                                                                     {
                                                                         Description =
                                                                             "ERROR_INSTALL_SUSPEND Installation suspended, incomplete."
                                                                     }
                    },
                    {
                        MsiExecErrorCodes.ERROR_UNKNOWN_PRODUCT, new MsiErrorCodeInfo()
                                                                     {
                                                                         Description =
                                                                             "ERROR_UNKNOWN_PRODUCT This action is only valid for products that are currently installed."
                                                                     }
                    },
                    {
                        MsiExecErrorCodes.ERROR_UNKNOWN_FEATURE, new MsiErrorCodeInfo()
                                                                     {
                                                                         Description =
                                                                             "ERROR_UNKNOWN_FEATURE The feature identifier is not registered."
                                                                     }
                    },
                    {
                        MsiExecErrorCodes.ERROR_UNKNOWN_COMPONENT, new MsiErrorCodeInfo()
                                                                       {
                                                                           Description =
                                                                               "ERROR_UNKNOWN_COMPONENT The component identifier is not registered."
                                                                       }
                    },
                    {
                        MsiExecErrorCodes.ERROR_UNKNOWN_PROPERTY, new MsiErrorCodeInfo()
                                                                      {
                                                                          Description =
                                                                              "ERROR_UNKNOWN_PROPERTY This is an unknown property."
                                                                      }
                    },
                    {
                        MsiExecErrorCodes.ERROR_INVALID_HANDLE_STATE, new MsiErrorCodeInfo()
                                                                          {
                                                                              Description =
                                                                                  "ERROR_INVALID_HANDLE_STATE The handle is in an invalid state."
                                                                          }
                    },
                    {
                        MsiExecErrorCodes.ERROR_BAD_CONFIGURATION, new MsiErrorCodeInfo()
                                                                       {
                                                                           Recache = true,
                                                                           Description =
                                                                               "ERROR_BAD_CONFIGURATION The configuration data for this product is corrupt. Contact your support personnel."
                                                                       }
                    },
                    {
                        MsiExecErrorCodes.ERROR_INDEX_ABSENT, new MsiErrorCodeInfo()
                                                                  {
                                                                      Description =
                                                                          "ERROR_INDEX_ABSENT The component qualifier not present."
                                                                  }
                    },
                    {
                        MsiExecErrorCodes.ERROR_INSTALL_SOURCE_ABSENT, new MsiErrorCodeInfo()
                                                                           {
                                                                               Recache = true,
                                                                               Description =
                                                                                   "ERROR_INSTALL_SOURCE_ABSENT The installation source for this product is not available. Verify that the source exists and that you can access it."
                                                                           }
                    },
                    {
                        MsiExecErrorCodes.ERROR_INSTALL_PACKAGE_VERSION, new MsiErrorCodeInfo()
                                                                             {
                                                                                 Description =
                                                                                     "ERROR_INSTALL_PACKAGE_VERSION This installation package cannot be installed by the Windows Installer service. You must install a Windows service pack that contains a newer version of the Windows Installer service."
                                                                             }
                    },
                    {
                        MsiExecErrorCodes.ERROR_PRODUCT_UNINSTALLED, new MsiErrorCodeInfo()
                                                                         {
                                                                             Description =
                                                                                 "ERROR_PRODUCT_UNINSTALLED The product is uninstalled."
                                                                         }
                    },
                    {
                        MsiExecErrorCodes.ERROR_BAD_QUERY_SYNTAX, new MsiErrorCodeInfo()
                                                                      {
                                                                          Description =
                                                                              "ERROR_BAD_QUERY_SYNTAX The SQL query syntax is invalid or unsupported."
                                                                      }
                    },
                    {
                        MsiExecErrorCodes.ERROR_INVALID_FIELD, new MsiErrorCodeInfo()
                                                                   {
                                                                       Description =
                                                                           "ERROR_INVALID_FIELD The record field does not exist."
                                                                   }
                    },
                    {
                        MsiExecErrorCodes.ERROR_INSTALL_ALREADY_RUNNING, new MsiErrorCodeInfo()
                                                                             {
                                                                                 Description =
                                                                                     "ERROR_INSTALL_ALREADY_RUNNING Another installation is already in progress. Complete that installation before proceeding with this install. For information about the mutex, see _MSIExecute Mutex."
                                                                             }
                    },
                    {
                        MsiExecErrorCodes.ERROR_INSTALL_PACKAGE_OPEN_FAILED, new MsiErrorCodeInfo()
                                                                                 {
                                                                                     Recache = true,
                                                                                     Description =
                                                                                         "ERROR_INSTALL_PACKAGE_OPEN_FAILED This installation package could not be opened. Verify that the package exists and is accessible, or contact the application vendor to verify that this is a valid Windows Installer package."
                                                                                 }
                    },
                    {
                        MsiExecErrorCodes.ERROR_INSTALL_PACKAGE_INVALID, new MsiErrorCodeInfo()
                                                                             {
                                                                                 Recache = true,
                                                                                 Description =
                                                                                     "ERROR_INSTALL_PACKAGE_INVALID This installation package could not be opened. Contact the application vendor to verify that this is a valid Windows Installer package."
                                                                             }
                    },
                    {
                        MsiExecErrorCodes.ERROR_INSTALL_UI_FAILURE, new MsiErrorCodeInfo()
                                                                        {
                                                                            Description =
                                                                                "ERROR_INSTALL_UI_FAILURE There was an error starting the Windows Installer service user interface. Contact your support personnel."
                                                                        }
                    },
                    {
                        MsiExecErrorCodes.ERROR_INSTALL_LOG_FAILURE, new MsiErrorCodeInfo()
                                                                         {
                                                                             Description =
                                                                                 "ERROR_INSTALL_LOG_FAILURE There was an error opening installation log file. Verify that the specified log file location exists and is writable."
                                                                         }
                    },
                    {
                        MsiExecErrorCodes.ERROR_INSTALL_LANGUAGE_UNSUPPORTED, new MsiErrorCodeInfo()
                                                                                  {
                                                                                      Description =
                                                                                          "ERROR_INSTALL_LANGUAGE_UNSUPPORTED This language of this installation package is not supported by your system."
                                                                                  }
                    },
                    {
                        MsiExecErrorCodes.ERROR_INSTALL_TRANSFORM_FAILURE, new MsiErrorCodeInfo()
                                                                               {
                                                                                   Description =
                                                                                       "ERROR_INSTALL_TRANSFORM_FAILURE There was an error applying transforms. Verify that the specified transform paths are valid."
                                                                               }
                    },
                    {
                        MsiExecErrorCodes.ERROR_INSTALL_PACKAGE_REJECTED, new MsiErrorCodeInfo()
                                                                              {
                                                                                  Description =
                                                                                      "ERROR_INSTALL_PACKAGE_REJ ECTED This installation is forbidden by system policy. Contact your system administrator."
                                                                              }
                    },
                    {
                        MsiExecErrorCodes.ERROR_FUNCTION_NOT_CALLED, new MsiErrorCodeInfo()
                                                                         {
                                                                             Description =
                                                                                 "ERROR_FUNCTION_NOT_CALLED The function could not be executed."
                                                                         }
                    },
                    {
                        MsiExecErrorCodes.ERROR_FUNCTION_FAILED, new MsiErrorCodeInfo()
                                                                     {
                                                                         Description =
                                                                             "ERROR_FUNCTION_FAILED The function failed during execution."
                                                                     }
                    },
                    {
                        MsiExecErrorCodes.ERROR_INVALID_TABLE, new MsiErrorCodeInfo()
                                                                   {
                                                                       Description =
                                                                           "ERROR_INVALID_TABLE An invalid or unknown table was specified."
                                                                   }
                    },
                    {
                        MsiExecErrorCodes.ERROR_DATATYPE_MISMATCH, new MsiErrorCodeInfo()
                                                                       {
                                                                           Description =
                                                                               "ERROR_DATATYPE_MISMATCH The data supplied is the wrong type."
                                                                       }
                    },
                    {
                        MsiExecErrorCodes.ERROR_UNSUPPORTED_TYPE, new MsiErrorCodeInfo()
                                                                      {
                                                                          Description =
                                                                              "ERROR_UNSUPPORTED_TYPE Data of this type is not supported."
                                                                      }
                    },
                    {
                        MsiExecErrorCodes.ERROR_CREATE_FAILED, new MsiErrorCodeInfo()
                                                                   {
                                                                       Description =
                                                                           "ERROR_CREATE_FAILED The Windows Installer service failed to start. Contact your support personnel."
                                                                   }
                    },
                    {
                        MsiExecErrorCodes.ERROR_INSTALL_TEMP_UNWRITABLE, new MsiErrorCodeInfo()
                                                                             {
                                                                                 Description =
                                                                                     "ERROR_INSTALL_TEMP_UNWRITABLE The Temp folder is either full or inaccessible. Verify that the Temp folder exists and that you can write to it."
                                                                             }
                    },
                    {
                        MsiExecErrorCodes.ERROR_INSTALL_PLATFORM_UNSUPPORTED, new MsiErrorCodeInfo()
                                                                                  {
                                                                                      Description =
                                                                                          "ERROR_INSTALL_PLATFORM_UNSUPPORTED This installation package is not supported on this platform. Contact your application vendor."
                                                                                  }
                    },
                    {
                        MsiExecErrorCodes.ERROR_INSTALL_NOTUSED, new MsiErrorCodeInfo()
                                                                     {
                                                                         Description =
                                                                             "ERROR_INSTALL_NOTUSED Component is not used on this machine."
                                                                     }
                    },
                    {
                        MsiExecErrorCodes.ERROR_PATCH_PACKAGE_OPEN_FAILED, new MsiErrorCodeInfo()
                                                                               {
                                                                                   Description =
                                                                                       "ERROR_PATCH_PACKAGE_OPEN_FAILED This patch package could not be opened. Verify that the patch package exists and is accessible, or contact the application vendor to verify that this is a valid Windows Installer patch package."
                                                                               }
                    },
                    {
                        MsiExecErrorCodes.ERROR_PATCH_PACKAGE_INVALID, new MsiErrorCodeInfo()
                                                                           {
                                                                               Description =
                                                                                   "ERROR_PATCH_PACKAGE_INVALID This patch package could not be opened. Contact the application vendor to verify that this is a valid Windows Installer patch package."
                                                                           }
                    },
                    {
                        MsiExecErrorCodes.ERROR_PATCH_PACKAGE_UNSUPPORTED, new MsiErrorCodeInfo()
                                                                               {
                                                                                   Description =
                                                                                       "ERROR_PATCH_PACKAGE_UNSUPPORTED This patch package cannot be processed by the Windows Installer service. You must install a Windows service pack that contains a newer version of the Windows Installer service."
                                                                               }
                    },
                    {
                        MsiExecErrorCodes.ERROR_PRODUCT_VERSION, new MsiErrorCodeInfo()
                                                                     {
                                                                         Description =
                                                                             "ERROR_PRODUCT_VERSION Another version of this product is already installed. Installation of this version cannot continue. To configure or remove the existing version of this product, use Add/Remove Programs in Control Panel."
                                                                     }
                    },
                    {
                        MsiExecErrorCodes.ERROR_INVALID_COMMAND_LINE, new MsiErrorCodeInfo()
                                                                          {
                                                                              Description =
                                                                                  "ERROR_INVALID_COMMAND_LINE Invalid command line argument. Consult the Windows Installer SDK for detailed command-line help."
                                                                          }
                    },
                    {
                        MsiExecErrorCodes.ERROR_INSTALL_REMOTE_DISALLOWED, new MsiErrorCodeInfo()
                                                                               {
                                                                                   Description =
                                                                                       "ERROR_INSTALL_REMOTE_DISALLOWED The current user is not permitted to perform installations from a client session of a server running the Terminal Server role service."
                                                                               }
                    },
                    {
                        MsiExecErrorCodes.ERROR_SUCCESS_REBOOT_INITIATED, new MsiErrorCodeInfo()
                                                                              {
                                                                                  Reboot = true,
                                                                                  Description =
                                                                                      "ERROR_SUCCESS_REBOOT_INITIATED The installer has initiated a restart. This message is indicative of a success."
                                                                              }
                    },
                    {
                        MsiExecErrorCodes.ERROR_PATCH_TARGET_NOT_FOUND, new MsiErrorCodeInfo()
                                                                            {
                                                                                Description =
                                                                                    "ERROR_PATCH_TARGET_NOT_FOUND The installer cannot install the upgrade patch because the program being upgraded may be missing or the upgrade patch updates a different version of the program. Verify that the program to be upgraded exists on your computer and that you have the correct upgrade patch."
                                                                            }
                    },
                    {
                        MsiExecErrorCodes.ERROR_PATCH_PACKAGE_REJECTED, new MsiErrorCodeInfo()
                                                                            {
                                                                                Description =
                                                                                    "ERROR_PATCH_PACKAGE_REJECTED The patch package is not permitted by system policy."
                                                                            }
                    },
                    {
                        MsiExecErrorCodes.ERROR_INSTALL_TRANSFORM_REJECTED, new MsiErrorCodeInfo()
                                                                                {
                                                                                    Description =
                                                                                        "ERROR_INSTALL_TRANSFORM_REJECTED One or more customizations are not permitted by system policy."
                                                                                }
                    },
                    {
                        MsiExecErrorCodes.ERROR_INSTALL_REMOTE_PROHIBITED, new MsiErrorCodeInfo()
                                                                               {
                                                                                   Description =
                                                                                       "ERROR_INSTALL_REMOTE_PROHIBITED Windows Installer does not permit installation from a Remote Desktop Connection."
                                                                               }
                    },
                    {
                        MsiExecErrorCodes.ERROR_PATCH_REMOVAL_UNSUPPORTED, new MsiErrorCodeInfo()
                                                                               {
                                                                                   Description =
                                                                                       "ERROR_PATCH_REMOVAL_UNSUPPORTED The patch package is not a removable patch package. Available beginning with Windows Installer version 3.0."
                                                                               }
                    },
                    {
                        MsiExecErrorCodes.ERROR_UNKNOWN_PATCH, new MsiErrorCodeInfo()
                                                                   {
                                                                       Description =
                                                                           "ERROR_UNKNOWN_PATCH The patch is not applied to this product. Available beginning with Windows Installer version 3.0."
                                                                   }
                    },
                    {
                        MsiExecErrorCodes.ERROR_PATCH_NO_SEQUENCE, new MsiErrorCodeInfo()
                                                                       {
                                                                           Description =
                                                                               "ERROR_PATCH_NO_SEQUENCE No valid sequence could be found for the set of patches. Available beginning with Windows Installer version 3.0."
                                                                       }
                    },
                    {
                        MsiExecErrorCodes.ERROR_PATCH_REMOVAL_DISALLOWED, new MsiErrorCodeInfo()
                                                                              {
                                                                                  Description =
                                                                                      "ERROR_PATCH_REMOVAL_DISALLOWED Patch removal was disallowed by policy. Available beginning with Windows Installer version 3.0."
                                                                              }
                    },
                    {
                        MsiExecErrorCodes.ERROR_INVALID_PATCH_XML, new MsiErrorCodeInfo()
                                                                       {
                                                                           Description =
                                                                               "ERROR_INVALID_PATCH_XML The XML patch data is invalid. Available beginning with Windows Installer version 3.0."
                                                                       }
                    },
                    {
                        MsiExecErrorCodes.ERROR_PATCH_MANAGED_ADVERTISED_PRODUCT, new MsiErrorCodeInfo()
                                                                                      {
                                                                                          Description =
                                                                                              "ERROR_PATCH_MANAGED_ADVERTISED_PRODUCT Administrative user failed to apply patch for a per-user managed or a per-machine application that is in advertise state. Available beginning with Windows Installer version 3.0."
                                                                                      }
                    },
                    {
                        MsiExecErrorCodes.ERROR_INSTALL_SERVICE_SAFEBOOT, new MsiErrorCodeInfo()
                                                                              {
                                                                                  Description =
                                                                                      "ERROR_INSTALL_SERVICE_SAFEBOOT Windows Installer is not accessible when the computer is in Safe Mode. Exit Safe Mode and try again or try using System Restore to return your computer to a previous state. Available beginning with Windows Installer version 4.0."
                                                                              }
                    },
                    {
                        MsiExecErrorCodes.ERROR_ROLLBACK_DISABLED, new MsiErrorCodeInfo()
                                                                       {
                                                                           Description =
                                                                               "ERROR_ROLLBACK_DISABLED Could not perform a multiple-package transaction because rollback has been disabled. Multiple-Package Installations cannot run if rollback is disabled. Available beginning with Windows Installer version 4.5."
                                                                       }
                    },
                    {
                        MsiExecErrorCodes.ERROR_INSTALL_REJECTED, new MsiErrorCodeInfo()
                                                                      {
                                                                          Description =
                                                                              "ERROR_INSTALL_REJECTED The app that you are trying to run is not supported on this version of Windows. A Windows Installer package, patch, or transform that has not been signed by Microsoft cannot be installed on an ARM computer."
                                                                      }
                    },
                    {
                        MsiExecErrorCodes.ERROR_SUCCESS_REBOOT_REQUIRED, new MsiErrorCodeInfo()
                                                                             {
                                                                                 Reboot = true,
                                                                                 Description =
                                                                                     "ERROR_SUCCESS_REBOOT_REQUIRED A restart is required to complete the install. This message is run."
                                                                             }
                    },
                    {
                        MsiExecErrorCodes.ERROR_FAIL_REBOOT_REQUIRED, new MsiErrorCodeInfo()
                                                                          {
                                                                              Reboot = true,
                                                                              Description =
                                                                                  "ERROR_FAIL_REBOOT_REQUIRED The requested operation failed. A system reboot is required to roll back changes made."
                                                                          }
                    },
                };

        /// <summary>
        /// Returns more information about the given msiexec error code.
        /// </summary>
        /// <param name="value">The msiexec exit code.</param>
        /// <returns>Information about the code, or null if the code is unknown.</returns>
        public static MsiErrorCodeInfo GetMsiErrorCodeInfo(int value)
        {
            // This check is needed because casting an int to an enum always succeeds in C#, even
            // for values the enum does not name. Without the check, an unknown exit code would
            // become an unnamed enum value. It would then reach the dictionary indexer below and
            // throw KeyNotFoundException instead of returning null. Enum.IsDefined is also false
            // for values that only combine named members.
            if (!Enum.IsDefined(typeof(MsiExecErrorCodes), value))
            {
                // Null is the result for any exit code the enum does not name. Callers must test
                // for null before reading Description, Recache or Reboot.
                return null;
            }

            // After the check above, this cast always yields a named member. The lookup is then
            // keyed by that member, not by the raw int.
            var result = (MsiExecErrorCodes)value;
            // The indexer, not TryGetValue, is used here. So a member that the enum names but the
            // table lacks throws KeyNotFoundException rather than returning null. Every member
            // added to MsiExecErrorCodes therefore needs a matching table entry. The table is
            // built with collection-initializer Add calls, so a duplicated key throws while the
            // static field is initialised. The class then cannot be used at all. The returned
            // object is the same instance the table holds. Setting its properties changes what
            // later calls return for that code.
            return CodeInfos[result];
        }
    }

}
