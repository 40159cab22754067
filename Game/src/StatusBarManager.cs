/*
 * All three static methods have empty bodies, so calling them changes nothing.
 */
using UnityEngine;

public static class StatusBarManager
{
    public static void Show(bool isShow)
    {
    }

    public static void BarStyle(int style)
    {

    }

    public static void BarAnim(int anim)
    {

    }
}
