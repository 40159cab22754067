/*
 * Holds the gift quest's weighted drop table and collection state. The static constructor loads 17
 * weights and sums them, and GetItem draws an index by weight. Collect and IsCollected keep
 * per-index flags in SaveHelper under keys built from the user ID and event name, while
 * CollectGift and IsCollectedGift track the final reward the same way.
 */
using UnityEngine;
using System;
using System.Security.Cryptography;
using DG.Tweening;
using System.Collections.Generic;


public class ChristmasQuest
{
	public static int RewardType;		// 1 => 강화. 2 => 코인
	public static GiftInfo RewardInfo;

	public static int ShowRate1 = 45;
	public static int ShowRate2 = 80;
	private static List<int> rates = new List<int>();
	private static int sum_rate = 0;

	static ChristmasQuest()
	{
		rates.Add(3);
		rates.Add(7);
		rates.Add(8);
		rates.Add(11);
		rates.Add(10);
		rates.Add(9);
		rates.Add(9);
		rates.Add(9);
		rates.Add(9);
		rates.Add(6);
		rates.Add(6);
		rates.Add(3);
		rates.Add(4);
		rates.Add(6);
		rates.Add(6);
		rates.Add(7);
		rates.Add(3);
		CalcRates();
	}

	/// <summary>
	/// This doesn't update sum_rate; call CalcRates afterwards, or GetItem keeps drawing against
	/// the old total.
	/// </summary>
	public static void ChangeRate(int idx, int rate)
	{
		if (idx < rates.Count && idx > -1) rates[idx] = rate;
	}

	public static void CalcRates()
	{
		sum_rate = 0;
		for (int i = 0; i < rates.Count; i++) sum_rate += rates[i];
	}

	public static int GetItem()
	{
		// Walks running totals: with weights 3, 7 and so on, an r of 1–3 picks index 0 and an r of
		// 4–10 picks index 1.
		int r = Util.Random(1, sum_rate);
		int tmp = 0;
		for (int i = 0; i < rates.Count; i++)
		{
			tmp += rates[i];
			if (r > tmp) continue;

			return i;
		}

		return rates.Count - 1;
	}

	public static void Collect(int idx, bool autoSave = true)
	{
		SaveHelper.Instance.Put(ReqManager.Instance.UID + "e" + ReqManager.EventNameStr + idx, true, autoSave);
	}

	public static bool IsCollected(int idx)
	{
        return SaveHelper.Instance.GetBool(ReqManager.Instance.UID + "e" + ReqManager.EventNameStr + idx);
	}

	public static void CollectGift(bool autoSave = true)
	{
		if (IsCollectedGift()) return;

		SaveHelper.Instance.Put(ReqManager.Instance.UID + "e" + ReqManager.EventNameStr, true, autoSave);
	}

	public static bool IsCollectedGift()
	{
        return SaveHelper.Instance.GetBool(ReqManager.Instance.UID + "e" + ReqManager.EventNameStr);
	}

	public static bool IsCollectedAll()
	{
        int s = 0;
        for (int i = 0; i < rates.Count; i++) if (IsCollected(i)) s++;
        return s == 17;
	}
}
