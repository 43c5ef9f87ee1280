// Stand-in for VampireCommandFramework, the chat command library the plug-in registers its commands with: the
// attributes, the command context, the registry with its middlewares and the entry through which the server hands
// it a player's chat line, and the admin check. Written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using ProjectM;
using ProjectM.Network;
using Unity.Collections;
using Unity.Entities;
using VampireCommandFramework;

namespace VampireCommandFramework
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CommandGroupAttribute : Attribute
    {
        public CommandGroupAttribute(string name, string shortHand = null)
        {
            Name = name;
            ShortHand = shortHand;
        }

        public string Name { get; }
        public string ShortHand { get; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CommandAttribute : Attribute
    {
        public CommandAttribute(string name, string usage = null, string description = null, bool adminOnly = false)
        {
            Name = name;
            Usage = usage;
            AdminOnly = adminOnly;
        }

        public string Name { get; }
        public string Usage { get; }
        public bool AdminOnly { get; }
    }

    /// <summary>The chat message that carried the command.</summary>
    public sealed class ChatCommandEvent
    {
        public Entity SenderUserEntity { get; init; }
        public Entity SenderCharacterEntity { get; init; }
    }

    public sealed class ChatCommandContext
    {
        private readonly EntityManager _em;

        public ChatCommandContext(EntityManager em, Entity senderUserEntity)
        {
            _em = em;
            User = em.GetComponentData<User>(senderUserEntity);
            Event = new ChatCommandEvent { SenderUserEntity = senderUserEntity, SenderCharacterEntity = User.LocalCharacter._Entity };
        }

        public ChatCommandEvent Event { get; }
        public User User { get; }
        public string Name => User.CharacterName.ToString();
        public bool IsAdmin => User.IsAdmin;

        /// <summary>Sends the text to the sender's chat; a text over the chat's 509 bytes throws.</summary>
        public void Reply(string text)
        {
            FixedString512Bytes message = text;
            ServerChatUtils.SendSystemMessageToClient(_em, User, ref message);
        }
    }

    /// <summary>Asked before every command; false stops it.</summary>
    public abstract class CommandMiddleware
    {
        public abstract bool CanExecute(ChatCommandContext ctx, CommandAttribute command, MethodInfo method);
    }

    public static class CommandRegistry
    {
        private sealed record Registered(Assembly Assembly, CommandGroupAttribute Group, CommandAttribute Command, MethodInfo Method);

        private static readonly List<Registered> Commands = new();

        public static List<CommandMiddleware> Middlewares { get; } = new();

        /// <summary>Registers the static methods marked [Command] of the calling assembly's [CommandGroup] classes.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RegisterAll()
        {
            Assembly assembly = Assembly.GetCallingAssembly();
            Unregister(assembly);
            foreach (Type type in assembly.GetTypes())
            {
                var group = type.GetCustomAttribute<CommandGroupAttribute>();
                if (group == null) continue;
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
                {
                    var command = method.GetCustomAttribute<CommandAttribute>();
                    if (command != null) Commands.Add(new Registered(assembly, group, command, method));
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void UnregisterAssembly() => Unregister(Assembly.GetCallingAssembly());

        private static void Unregister(Assembly assembly) => Commands.RemoveAll(c => c.Assembly == assembly);

        /// <summary>
        /// The server's entry for a player's chat line. A line that starts with '.' is a command: the group's name or
        /// short name, the command's name (both in any case) and its arguments, where double quotes hold one with
        /// spaces. Returns false for a line that is not a command.
        /// </summary>
        public static bool Handle(ChatCommandContext ctx, string line)
        {
            if (line == null || !line.StartsWith('.')) return false;
            List<string> words = Regex.Matches(line[1..], "\"(?<w>[^\"]*)\"|(?<w>\\S+)").Select(m => m.Groups["w"].Value).ToList();
            string group = words.ElementAtOrDefault(0), name = words.ElementAtOrDefault(1);

            var inGroup = Commands.Where(c => Same(c.Group.Name, group) || Same(c.Group.ShortHand, group)).ToList();
            var named = inGroup.Where(c => Same(c.Command.Name, name)).ToList();
            if (named.Count == 0)
            {
                ctx.Reply(inGroup.Count == 0
                    ? "Unknown command."
                    : $"Unknown command. .{group} " + string.Join(", ", inGroup.Select(c => c.Command.Name)));
                return true;
            }

            object[] args = words.Skip(2).Prepend<object>(ctx).ToArray();
            Registered command = named.FirstOrDefault(c => c.Method.GetParameters().Length == args.Length);
            if (command == null)
            {
                ctx.Reply($"Usage: .{group} {named[0].Command.Name} {named[0].Command.Usage}".TrimEnd());
                return true;
            }

            if (!Middlewares.All(m => m.CanExecute(ctx, command.Command, command.Method))) return true;
            try { command.Method.Invoke(null, args); }
            catch (TargetInvocationException e) { ctx.Reply($"Command failed: {e.InnerException?.Message}"); }
            return true;
        }

        private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }
}

namespace VCF.Core.Basics
{
    /// <summary>Refuses a command marked adminOnly to a sender who is not an admin.</summary>
    public sealed class BasicAdminCheck : CommandMiddleware
    {
        public override bool CanExecute(ChatCommandContext ctx, CommandAttribute command, MethodInfo method)
        {
            if (!command.AdminOnly || ctx.IsAdmin) return true;
            ctx.Reply("Denied: this command is for admins only.");
            return false;
        }
    }
}
