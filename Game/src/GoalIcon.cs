using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One goal of a level: its piece's sprite ("icon"), the count still to collect ("count") and a
/// check mark ("check") once it reaches zero. SetIcons fills a row of them from a Config.Goal.
/// </summary>
public class GoalIcon : MonoBehaviourEx
{
	public class SpriteData
	{
		public string spritePath;
		public float scale;

		public SpriteData(string path, float scale = 1f)
		{
			spritePath = path;
			this.scale = scale;
		}
	}

	static Dictionary<string, SpriteData> _sprites = new Dictionary<string, SpriteData>();

	static GoalIcon()
	{
		_sprites.Add("block_b", new SpriteData("img/ingame/block/color/normal_ss/block_b"));
		_sprites.Add("block_g", new SpriteData("img/ingame/block/color/normal_ss/block_g"));
		_sprites.Add("block_p", new SpriteData("img/ingame/block/color/normal_ss/block_p"));
		_sprites.Add("block_r", new SpriteData("img/ingame/block/color/normal_ss/block_r"));
		_sprites.Add("block_v", new SpriteData("img/ingame/block/color/normal_ss/block_v"));
		_sprites.Add("block_w", new SpriteData("img/ingame/block/color/normal_ss/block_w"));
		_sprites.Add("carrot", new SpriteData("img/ingame/block/obstacle/carrot"));
		_sprites.Add("bulb", new SpriteData("img/ingame/block/obstacle/bulb"));
		_sprites.Add("carrot_seed", new SpriteData("img/ingame/block/obstacle/obstacle_carrotseed05"));
		_sprites.Add("carrot_can", new SpriteData("img/ingame/block/obstacle/fan_ss/fan_can"));
		_sprites.Add("hotdig_m", new SpriteData("img/ingame/block/mon/monster03_01", 0.8f));
		_sprites.Add("hotdig_l", new SpriteData("img/ingame/block/mon/monster03_01"));
		_sprites.Add("door", new SpriteData("img/ingame/block/obstacle/door_ss/obstacle_door"));
		_sprites.Add("gemstone", new SpriteData("img/ingame/block/obstacle/gemstone_ss/gemstone_r_1"));
	}

	/// <summary>
	/// Goal ids with no entry use "img/ingame/goal/" + id.
	/// </summary>
	public static SpriteData GetSpriteData(string goalId)
	{
		SpriteData data;
		if (_sprites.TryGetValue(goalId, out data))
			return data;
		return new SpriteData("img/ingame/goal/" + goalId);
	}

	public static GoalIcon[] SetIcons(Config.Goal goal, GoalIcon template)
	{
		return SetIcons(goal, template, 10f, true);
	}

	public static GoalIcon[] SetIcons(Config.Goal goal, GoalIcon template, float spacing, bool showCheck)
	{
		return Layout(goal, goal, template, spacing, showCheck);
	}

	/// <summary>
	/// The level's goals (org) with the counts still left in current.
	/// </summary>
	public static GoalIcon[] SetIcons(Config.Goal org, Config.Goal current, GoalIcon template, int spacing)
	{
		return Layout(org, current, template, spacing, true);
	}

	/// <summary>
	/// template becomes the first icon and is copied for each further goal; the row is centred on
	/// the template's position, spacing apart.
	/// </summary>
	static GoalIcon[] Layout(Config.Goal org, Config.Goal current, GoalIcon template, float spacing, bool showCheck)
	{
		List<string> ids = new List<string>(org.Data.Keys);
		GoalIcon[] icons = new GoalIcon[ids.Count];

		RectTransform rect = template.RectTransform;
		Vector2 center = rect.anchoredPosition;
		float step = rect.sizeDelta.x * rect.localScale.x + spacing;
		float x = center.x - step * (ids.Count - 1) * 0.5f;

		for (int i = 0; i < ids.Count; ++i)
		{
			GoalIcon icon = i == 0 ? template : Instantiate(template, rect.parent);
			icon.gameObject.SetActive(true);
			icon.name = "goalIcon_" + ids[i];
			icon.RectTransform.anchoredPosition = new Vector2(x + step * i, center.y);
			icon._showCheck = showCheck;
			icon.GoalID = ids[i];
			int count;
			current.Data.TryGetValue(ids[i], out count);
			icon.GoalCount = count;
			icons[i] = icon;
		}
		return icons;
	}

	private string _goalId;
	private int _count;
	private bool _showCheck = true;

	public string GoalID
	{
		get { return _goalId; }
		set
		{
			_goalId = value;
			SpriteData data = GetSpriteData(value);
			Image icon = TransformUtil.FindComponent<Image>(transform, "icon");
			icon.sprite = Common.Instance.LoadResource<Sprite>(data.spritePath);
			icon.transform.localScale = new Vector3(data.scale, data.scale, 1f);
		}
	}

	public int GoalCount
	{
		get { return _count; }
		set
		{
			_count = Mathf.Max(value, 0);
			Text count = TransformUtil.FindComponent<Text>(transform, "count");
			count.text = _count.ToString();
			bool done = _count == 0 && _showCheck;
			count.gameObject.SetActive(!done);
			transform.Find("check").gameObject.SetActive(done);
		}
	}

	/// <summary>
	/// added more pieces were collected: the count left drops by that much.
	/// </summary>
	public void AddCount(int added)
	{
		GoalCount = _count - added;
	}
}
