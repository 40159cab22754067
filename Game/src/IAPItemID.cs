/*
 * Holds store product id strings for in-app purchases, grouped for lookup: CoinShopIds has the
 * five base coin packs, LimitedTimeOffers has the seven discounted ids, and All has each of the
 * thirteen constants.
 */
using UnityEngine;

public class IAPItemID
{
    public const string VIP = "com.qualenor.logalaxy.vip1";

    public const string VIPOff70 = "com.qualenor.logalaxy.vip1.off70";


    public const string Coin0 = "com.qualenor.logalaxy.c0";
    public const string Coin1 = "com.qualenor.logalaxy.c1";
    public const string Coin2 = "com.qualenor.logalaxy.c2";
    public const string Coin3 = "com.qualenor.logalaxy.c3";
    public const string Coin4 = "com.qualenor.logalaxy.c4";

    public const string Coin2Off50 = "com.qualenor.logalaxy.c2.off50";
    public const string Coin2Off70 = "com.qualenor.logalaxy.c2.off70";

    public const string Coin3Off50 = "com.qualenor.logalaxy.c3.off50";
    public const string Coin3Off70 = "com.qualenor.logalaxy.c3.off70";

    public const string Coin4Off50 = "com.qualenor.logalaxy.c4.off50";
    public const string Coin4Off70 = "com.qualenor.logalaxy.c4.off70";


    public static string[] CoinShopIds = {
        Coin0,
        Coin1,
        Coin2,
        Coin3,
        Coin4,
    };

    public static string[] LimitedTimeOffers =
    {
        Coin2Off50,
        Coin2Off70,

        Coin3Off50,
        Coin3Off70,

        Coin4Off50,
        Coin4Off70,

        VIPOff70,
    };

    /// <summary>
    /// Lists each constant in this class, so a new product id needs adding here as well as to any
    /// group it belongs to.
    /// </summary>
    public static string[] All =
    {
        VIP,
        VIPOff70,
        Coin0,
        Coin1,
        Coin2,
        Coin3,
        Coin4,
        Coin2Off50,
        Coin2Off70,

        Coin3Off50,
        Coin3Off70,

        Coin4Off50,
        Coin4Off70,
    };
}
