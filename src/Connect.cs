using System;
using System.Collections.Generic;
using System.Linq;

using Extensibility;
using EnvDTE;
using EnvDTE80;
using Microsoft.Win32;

using VSLangProj;
using VSLangProj80;

namespace NationalInstruments.Vision.Tools.DotNET
{
    /// <summary>The object for implementing an Add-in.</summary>
    /// <seealso class='IDTExtensibility2' />
    public partial class Connect : IDTExtensibility2
    {
        private DTE2 _applicationObject;
        private AddIn _addInInstance;
        private ReferencesEvents cSharpRefEvents;
        private ReferencesEvents vbRefEvents;

        private void RemoveDuplicateReferenceIfPresent(string referenceName, References references)
        {
            bool foundReference = false;
            // Keeps the first matching reference and removes every later one with the same name,
            // so exactly one survives; no match leaves the collection unchanged.
            foreach (Reference reference in references.Cast<Reference>().ToList())
                if (reference.Name == referenceName)
                    if (foundReference)
                        reference.Remove();
                    else
                        foundReference = true;
        }

        private void AddReferenceIfNotPresent(string referenceName, References references)
        {
            bool foundReference = false;
            foreach (Reference reference in references)
                foundReference |= reference.Name == referenceName;

            // Only looks up the install folder when the project lacks the reference, so an
            // existing one is never added twice.
            if (!foundReference)
            {
                string version = "2008";
                string referencePath = null;
                try
                {
                    // The registry key's default value holds the install folder; a missing key or
                    // value leaves the path null and nothing is added.
                    using (RegistryKey subKey = Registry.LocalMachine.OpenSubKey(
                        @"SOFTWARE\Microsoft\.NETFramework\AssemblyFolders\NIVisionAssembly" + version))
                        if (subKey != null)
                            referencePath = (string)subKey.GetValue(null);
                }
                catch (Exception)
                {
                    // Any registry failure is treated like a missing key: the reference is
                    // silently skipped rather than failing the event handler.
                    referencePath = null;
                }

                if (referencePath != null)
                    references.Add(System.IO.Path.Combine(referencePath, referenceName + ".dll"));
            }
        }

        void OnReferenceAdded(Reference pReference)
        {
            if (pReference != null)
            { 
                if ((pReference.Name == "NationalInstruments.Vision") || (pReference.Name == "NationalInstruments.Vision.Common"))
                {
                    Project project = pReference.ContainingProject;
                    // Handles only projects with unsaved changes.
                    if (project != null && !project.Saved)
                    {
                        VSProject2 vsProject = project.Object as VSProject2;
                        if (vsProject != null)
                        {
                            // Adding the main assembly also pulls in the common one, while adding
                            // the common assembly only collapses its own duplicates.
                            if (pReference.Name == "NationalInstruments.Vision")
                            {
                                // Duplicates are removed before the lookup, so the add step sees
                                // one main reference at most.
                                RemoveDuplicateReferenceIfPresent("NationalInstruments.Vision", vsProject.References);
                                AddReferenceIfNotPresent("NationalInstruments.Vision.Common", vsProject.References);
                            }
                            else
                            {
                                RemoveDuplicateReferenceIfPresent("NationalInstruments.Vision.Common", vsProject.References);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>Implements the OnConnection method of the IDTExtensibility2 interface. Receives notification that the Add-in is being loaded.</summary>
        /// <param term='custom'>Array of parameters that are host application specific.</param>
        /// <seealso class='IDTExtensibility2' />
        public void OnConnection(object application, ext_ConnectMode connectMode, object addInInst, ref Array custom)
        {
            _applicationObject = (DTE2)application;
            _addInInstance = (AddIn)addInInst;
            cSharpRefEvents = (ReferencesEvents)_applicationObject.Events.GetObject("CSharpReferencesEvents");
            vbRefEvents = (ReferencesEvents)_applicationObject.Events.GetObject("VBReferencesEvents");
            cSharpRefEvents.ReferenceAdded += OnReferenceAdded;
            vbRefEvents.ReferenceAdded += OnReferenceAdded;
        }

        /// <summary>Implements the OnDisconnection method of the IDTExtensibility2 interface. Receives notification that the Add-in is being unloaded.</summary>
        /// <param term='custom'>Array of parameters that are host application specific.</param>
        /// <seealso class='IDTExtensibility2' />
        public void OnDisconnection(ext_DisconnectMode disconnectMode, ref Array custom)
        {
            cSharpRefEvents.ReferenceAdded -= OnReferenceAdded;
            vbRefEvents.ReferenceAdded -= OnReferenceAdded;
        }

        /// <summary>Implements the OnAddInsUpdate method of the IDTExtensibility2 interface. Receives notification when the collection of Add-ins has changed.</summary>
        /// <param term='custom'>Array of parameters that are host application specific.</param>
        /// <seealso class='IDTExtensibility2' />		
        public void OnAddInsUpdate(ref Array custom)
        {
        }

        /// <summary>Implements the OnStartupComplete method of the IDTExtensibility2 interface. Receives notification that the host application has completed loading.</summary>
        /// <param term='custom'>Array of parameters that are host application specific.</param>
        /// <seealso class='IDTExtensibility2' />
        public void OnStartupComplete(ref Array custom)
        {
        }

        /// <summary>Implements the OnBeginShutdown method of the IDTExtensibility2 interface. Receives notification that the host application is being unloaded.</summary>
        /// <param term='custom'>Array of parameters that are host application specific.</param>
        /// <seealso class='IDTExtensibility2' />
        public void OnBeginShutdown(ref Array custom)
        {
        }
    }
}
