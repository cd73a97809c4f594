// A stand-in for Visual Studio, the host that loads the add-in: it answers only the automation
// members that Connect calls, opens a project and adds references to it as a user would.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

using Extensibility;
using EnvDTE;
using EnvDTE80;
using VSLangProj;
using VSLangProj80;

using NationalInstruments.Vision.Tools.DotNET;

namespace VisualStudio
{
    /// <summary>An object of an automation interface, its calls answered by method name.</summary>
    public class Automation : RealProxy
    {
        private readonly Func<string, object[], object> answer;

        private Automation(Type type, Func<string, object[], object> answer) : base(type)
        {
            this.answer = answer;
        }

        public static T Create<T>(Func<string, object[], object> answer)
        {
            return (T)new Automation(typeof(T), answer).GetTransparentProxy();
        }

        public override IMessage Invoke(IMessage msg)
        {
            IMethodCallMessage call = (IMethodCallMessage)msg;
            return new ReturnMessage(answer(call.MethodName, call.Args), null, 0, call.LogicalCallContext, call);
        }
    }

    public class Program
    {
        private readonly Dictionary<string, Delegate> handlers = new Dictionary<string, Delegate>();

        public readonly DTE2 Dte;

        public Program()
        {
            Events events = Automation.Create<Events>((method, args) => Automation.Create<ReferencesEvents>((eventMethod, handler) =>
            {
                string name = (string)args[0];
                handlers.TryGetValue(name, out Delegate current);
                handlers[name] = eventMethod == "add_ReferenceAdded"
                    ? Delegate.Combine(current, (Delegate)handler[0]) : Delegate.Remove(current, (Delegate)handler[0]);
                return null;
            }));
            Dte = Automation.Create<DTE2>((method, args) => events);
        }

        /// <summary>Opens a saved project of the language ("CSharp" or "VB") and returns its references.</summary>
        public References Open(string language)
        {
            List<Reference> list = new List<Reference>();
            bool saved = true;
            References references = null;
            Project project = Automation.Create<Project>((method, args) =>
                method == "get_Saved" ? saved : (object)Automation.Create<VSProject2>((objectMethod, unused) => references));
            references = Automation.Create<References>((method, args) =>
            {
                // Live, as Visual Studio's own collection is.
                if (method == "GetEnumerator")
                    return list.GetEnumerator();
                string path = (string)args[0];
                Reference reference = null;
                reference = Automation.Create<Reference>((referenceMethod, unused) =>
                {
                    switch (referenceMethod)
                    {
                        case "get_Name": return Path.GetFileNameWithoutExtension(path);
                        case "get_Path": return path;
                        case "get_ContainingProject": return project;
                    }
                    list.RemoveAll(other => ReferenceEquals(other, reference));
                    return null;
                });
                list.Add(reference);
                saved = false;
                handlers.TryGetValue(language + "ReferencesEvents", out Delegate handler);
                handler?.DynamicInvoke(reference);
                return reference;
            });
            return references;
        }

        /// <summary>Loads the add-in, opens a project of the language in args[0], adds the paths after it and prints the references left.</summary>
        public static void Main(string[] args)
        {
            Program ide = new Program();
            Connect connect = new Connect();
            Array custom = new object[0];
            connect.OnConnection(ide.Dte, ext_ConnectMode.ext_cm_Startup, null, ref custom);
            References references = ide.Open(args[0]);
            for (int i = 1; i < args.Length; i++)
                references.Add(args[i]);
            foreach (Reference reference in references)
                Console.WriteLine(reference.Name + " " + reference.Path);
            connect.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
        }
    }
}
