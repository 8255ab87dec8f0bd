/*
 * Kill sources, where Unknown is the zero default, so an unset source reads as Unknown.
 */
using System;

public enum KillSource
{
    Unknown,
    MainGun,
    Ultimate,
    Collision,
    Environment
}
