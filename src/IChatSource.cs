/*
 * Contract for a chat feed: message, room-id and host events, plus emote loading and chat refresh.
 */
using System;
using System.Collections.Generic;

namespace MelveZo
{
    public interface IChatSource
    {
        event Action<string, ChatPart[]> MessageArrived;
        event Action<string> RoomIdentified;
        void SetEmotes(Dictionary<string, string> emotes);
        event Action<string, string> HostArrived;
        void RefreshChat();
    }
}
