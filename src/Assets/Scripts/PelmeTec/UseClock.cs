using System.Collections.Generic;
using UnityEngine;

namespace PelmeTec
{
    /// <summary>Caps the use time each user claims at the time that really passed since their last
    /// claim, so a client can't work faster by sending bigger steps.</summary>
    public class UseClock
    {
        readonly Dictionary<NetworkPlayer, float> last = new Dictionary<NetworkPlayer, float>();

        public float Allow(NetworkPlayer user, float dt)
        {
            if (!user) return dt;
            float now = Time.time;
            float since = last.TryGetValue(user, out float t) ? now - t : dt;   // a first claim is taken as it is
            last[user] = now;
            return Mathf.Clamp(dt, 0f, since + 0.05f);
        }
    }
}
