// Stand-in for VoidManager (not available here): plug-in metadata, chat commands, the settings menu, mod messages, messaging and events.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using Photon.Pun;
using Photon.Realtime;
using VoidManager.Chat.Router;
using VoidManager.CustomGUI;
using VoidManager.ModMessages;
using VoidManager.MPModChecks;

namespace VoidManager
{
    public abstract class VoidPlugin
    {
        public virtual MultiplayerType MPType => MultiplayerType.Client;
        public virtual string Author => "";
        public virtual string Description => "";
    }

    public class Events
    {
        public static Events Instance { get; } = new Events();
        public event EventHandler ChatWindowOpened;
        public event EventHandler ChatWindowClosed;

        public void OpenChatWindow() => ChatWindowOpened?.Invoke(this, EventArgs.Empty);
        public void CloseChatWindow() => ChatWindowClosed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>VoidManager's own plug-in: once every plug-in has woken, it finds their commands, settings pages, messages and metadata.</summary>
    [BepInPlugin("VoidCrewModdingTeam.VoidManager", "VoidManager", "1.0.0")]
    public class VoidManagerBepinPlugin : BaseUnityPlugin
    {
        public static readonly Dictionary<string, VoidPlugin> Plugins = new Dictionary<string, VoidPlugin>();
        public static readonly List<ModSettingsMenu> SettingsMenus = new List<ModSettingsMenu>();

        /// <summary>The last VoidManager loaded runs the settings menu.</summary>
        private static VoidManagerBepinPlugin menuHost;
        private bool menuShown;
        private ModSettingsMenu openPage;

        private void Start()
        {
            menuHost = this;
            SettingsMenus.Clear();
            foreach (var info in Chainloader.PluginInfos.Values.Where(i => i.Instance != this))
            {
                foreach (var type in info.Instance.GetType().Assembly.GetTypes().Where(t => !t.IsAbstract))
                {
                    if (typeof(ChatCommand).IsAssignableFrom(type)) CommandHandler.Register((ChatCommand)Activator.CreateInstance(type, true));
                    else if (typeof(ModSettingsMenu).IsAssignableFrom(type)) SettingsMenus.Add((ModSettingsMenu)Activator.CreateInstance(type, true));
                    else if (typeof(ModMessage).IsAssignableFrom(type)) ModMessage.Register((ModMessage)Activator.CreateInstance(type, true));
                    else if (typeof(VoidPlugin).IsAssignableFrom(type)) Plugins[info.Metadata.GUID] = (VoidPlugin)Activator.CreateInstance(type, true);
                }
                Logger.LogInfo($"Found {info.Metadata.Name}");
            }
        }

        /// <summary>F5 shows or hides the settings menu; hiding it closes the open page.</summary>
        private void Update()
        {
            if (menuHost != this || !UnityEngine.InputSystem.Keyboard.current[UnityEngine.InputSystem.Key.F5].wasPressedThisFrame) return;
            menuShown = !menuShown;
            if (!menuShown) Open(null);
        }

        /// <summary>The menu: a button per mod's settings page, and the open page, drawn each frame.</summary>
        private void OnGUI()
        {
            if (menuHost != this || !menuShown) return;
            foreach (var menu in SettingsMenus)
                if (UnityEngine.GUILayout.Button(menu.Name()) && menu != openPage) Open(menu);
            openPage?.Draw();
        }

        private void Open(ModSettingsMenu page)
        {
            openPage?.OnClose();
            openPage = page;
            openPage?.OnOpen();
        }
    }
}

namespace VoidManager.MPModChecks
{
    public enum MultiplayerType { Client, Host, Hidden, All, Unspecified }
}

namespace VoidManager.Chat.Router
{
    public abstract class ChatCommand
    {
        public abstract string[] CommandAliases();
        public abstract string Description();
        public virtual string[] UsageExamples() => Array.Empty<string>();
        public abstract void Execute(string arguments);
    }

    /// <summary>Routes a chat line "/alias args" to the command registered under the alias.</summary>
    public static class CommandHandler
    {
        private static readonly Dictionary<string, ChatCommand> Commands = new Dictionary<string, ChatCommand>(StringComparer.OrdinalIgnoreCase);

        public static void Register(ChatCommand command)
        {
            foreach (var alias in command.CommandAliases()) Commands[alias] = command;
        }

        /// <summary>Runs the line's command; false when the line is no command or the alias is unknown.</summary>
        public static bool Execute(string line)
        {
            if (string.IsNullOrEmpty(line) || line[0] != '/') return false;
            var text = line.Substring(1);
            int space = text.IndexOf(' ');
            var alias = space < 0 ? text : text.Substring(0, space);
            var arguments = space < 0 ? "" : text.Substring(space + 1);
            if (!Commands.TryGetValue(alias, out var command))
            {
                Utilities.Messaging.Echo($"Unknown command: /{alias}", true);
                return false;
            }
            command.Execute(arguments);
            return true;
        }
    }
}

namespace VoidManager.CustomGUI
{
    public abstract class ModSettingsMenu
    {
        public abstract string Name();
        public abstract void Draw();
        public virtual void OnOpen() { }
        public virtual void OnClose() { }
    }
}

namespace VoidManager.ModMessages
{
    public abstract class ModMessage
    {
        private static readonly Dictionary<string, ModMessage> Handlers = new Dictionary<string, ModMessage>();

        public abstract void Handle(object[] arguments, Player sender);

        internal static void Register(ModMessage message) => Handlers[GetIdentifier(message.GetType())] = message;

        public static string GetIdentifier(Type type) => type.Namespace + "." + type.Name;

        public static void Send(string modGUID, string handlerIdentifier, ReceiverGroup receivers, object[] arguments, bool includeLocalPlayer = false)
        {
            // Nothing leaves the process here: a message for Others is dropped, and any other
            // group, or a one-player send only when that player is local, goes straight to the
            // local handler with the local player as sender, whereas VoidManager sends mod
            // messages over Photon to the chosen players.
            if (receivers == ReceiverGroup.Others) return;
            Deliver(handlerIdentifier, arguments);
        }

        public static void Send(string modGUID, string handlerIdentifier, Player player, object[] arguments, bool includeLocalPlayer = false)
        {
            if (player == null || !player.IsLocal) return;
            Deliver(handlerIdentifier, arguments);
        }

        private static void Deliver(string identifier, object[] arguments)
        {
            if (Handlers.TryGetValue(identifier, out var handler)) handler.Handle(arguments, PhotonNetwork.LocalPlayer);
        }
    }
}

namespace VoidManager.Utilities
{
    /// <summary>Chat output and notifications go to standard output.</summary>
    public static class Messaging
    {
        public static void Echo(string message, bool toChat = true) => Console.Out.WriteLine("[Chat] " + message);
        public static void Notification(string message, bool local = true) => Console.Out.WriteLine("[Notification] " + message);
    }

    public static class Logger
    {
        public static void Info(string message) => Console.Out.WriteLine("[Info   :VoidManager] " + message);
    }
}
