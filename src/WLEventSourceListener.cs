/*
 * Single callback receiving a properties string and a payload string.
 */
using System;

namespace IBM.Fenmeto
{
    public interface WLEventSourceListener
    {
        void onReceive(String properties, String payload);
    }
}
