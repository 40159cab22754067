/*
 * Shows a URL's image in the sibling Image using three layers: a static in-memory sprite
 * dictionary, a persistent metadata store with files under persistentDataPath/img, and a network
 * download with retries. _SetURL tries them in that order and falls back to Download whenever a
 * local entry is missing, expired or unreadable. A successful download goes through Cache, which
 * queues the texture in _tmp and writes it at once through SaveLocalCache. InitStatic has to run
 * before any URL is set, because the local store is created there. A one-shot callback reports
 * whether an image was shown.
 */
using System.IO;
using System;
using System.Collections;
using System.Collections.Generic;
using MiniJSONLib;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

[RequireComponent(typeof(Image))]
public class ExternalImage : MonoBehaviourEx
{
	protected static Dictionary<string, Sprite> _spriteCache = new Dictionary<string, Sprite>();
	private static SaveHelper _localCache = null;
	public Sprite DefaultSprite;

	[SerializeField] private string _url; // 사전로드처리목적
	private string _downloadURL;
	private int _retryCount;
	/// <summary>
	/// Pending writes, keyed by URL. Each value holds filePath, date, texture, expire and extra
	/// until SaveLocalCache writes it out.
	/// </summary>
	private static Dictionary<string, Dictionary<string, object>> _tmp = new Dictionary<string, Dictionary<string, object>>();

	public Image Image => GetComponent<Image>();

	public virtual int ExpireTime => -1;

	public static bool IsCached(string url)
	{
		return _spriteCache.ContainsKey(url);
	}

	public static bool IsExists(string url)
	{
		if (_localCache == null) return false;
		return _localCache.ContainsKey(url);
	}
	public static void RemoveCache(string url)
	{
		if (_localCache == null) return;
		if (!_localCache.ContainsKey(url)) return;

		var jsonString = _localCache.GetString(url);
		var data = Json.Deserialize(jsonString) as IDictionary;
		if (data == null) return;

		var localPath = GetImagePath(JsonUtil.GetString(data, "filePath"));
		if (File.Exists(localPath)) File.Delete(localPath);

		_localCache.Remove(url);
	}

	public static void InitStatic()
	{
		if (_localCache != null) return;

		_localCache = new SaveHelper("image");
		_localCache.Load();

		// expire 에 따른 데이타 삭제 처리 ( 24Hours = 86400 sec )
		var expireCheckTime = _localCache.GetLong("_expireCheckTime");
		// The prune runs at most once every 259200 seconds. An entry whose expire is -1 is never
		// removed.
		if (Util.NowUnixTimeStamp() - expireCheckTime > 86400 * 3)
		{
			_localCache.Put("_expireCheckTime", Util.NowUnixTimeStamp(), false);
			var cacheKeys = _localCache.Keys;
			foreach (var cacheImgUrl in cacheKeys)
			{
				if (cacheImgUrl == "_expireCheckTime") continue;
				if (_localCache.ContainsKey(cacheImgUrl))
				{
					var jsonString = _localCache.GetString(cacheImgUrl);
					if (Json.Deserialize(jsonString) is IDictionary cacheImgDic)
					{
						var cacheImgPath = GetImagePath(JsonUtil.GetString(cacheImgDic, "filePath"));
						var cacheImgExp = JsonUtil.GetInt64(cacheImgDic, "expire", 0);
						var cacheImgDate = JsonUtil.GetInt64(cacheImgDic, "date", 0);
						if (cacheImgExp > -1 && (Util.NowUnixTimeStamp() - cacheImgDate) > cacheImgExp)
						{
							if (File.Exists(cacheImgPath)) File.Delete(cacheImgPath);// 캐시파일 삭제
							_localCache.Remove(cacheImgUrl, false);
						}
					}

				}
			}
			_localCache.Save();
		}
	}

	private static string GetImagePath(string path)
	{
		return Path.Combine(Application.persistentDataPath, "img/" + path);
	}

	public static void RemoveAllCache()
	{
		_localCache.Clear();
		_localCache.Save();
		if (Directory.Exists(Path.Combine(Application.persistentDataPath, "img"))) // 디렉토리의 모든 파일 삭제
			Directory.Delete(Path.Combine(Application.persistentDataPath, "img"), true);
	}

	public static void SaveLocalCache()
	{
		// 로컬에 저장
		foreach (var p in _tmp)
		{
			try
			{
				// 이전 파일이 존재할 경우 파일을 삭제 후 저장
				if (_localCache.ContainsKey(p.Key))
				{
					var jsonString = _localCache.GetString(p.Key);
					var data = Json.Deserialize(jsonString) as IDictionary;

					var fileName = GetImagePath(JsonUtil.GetString(data, "filePath"));

					if (File.Exists(fileName)) File.Delete(fileName);
				}

				if (!Directory.Exists(Path.Combine(Application.persistentDataPath, "img")))
					Directory.CreateDirectory(Path.Combine(Application.persistentDataPath, "img"));

				// extra["ext"] chooses the payload: raw texture bytes for .astc or .rgb, and PNG
				// otherwise. The URL's own extension then decides whether the payload is wrapped
				// by Cats.WriteCats.
				var extra = p.Value["extra"] as IDictionary;
				var ext = JsonUtil.GetString(extra, "ext");

				var t = p.Value["texture"] as Texture2D;
				// The Texture2D is taken out before Json.Serialize, so only plain fields go into
				// the stored record.
				p.Value.Remove("texture");
				var data1 = Json.Serialize(p.Value);

				byte[] bytes;
				if (ext == ".astc" || ext == ".rgb") // RAW DATA
					bytes = t.GetRawTextureData();
				else // PNG DATA
					bytes = t.EncodeToPNG(); ;

				// The query is cut off before the extension is read, so "a/b.cats?v=2" gives
				// ".cats".
				var index = p.Key.IndexOf("?");
				if (index > -1)
					ext = Path.GetExtension(p.Key.Substring(0, index)).ToLower();
				else
					ext = Path.GetExtension(p.Key).ToLower();

				if (ext == ".cats" || ext == ".7z") bytes = Cats.WriteCats(bytes, extra);

				File.WriteAllBytes(GetImagePath(p.Value["filePath"].ToString()), bytes);

				_localCache.Put(p.Key, data1, false);

			}
			catch (Exception e)
			{
				Debug.Log(e.Message);
			}
		}
		// Entries that threw are cleared along with the rest and are not tried again.
		_tmp.Clear();
		_localCache.Save();
	}

	public string URL
	{
		get => _url;
		set
		{
			OnStarted(()=>{
				SetURL(value);
			});
		}
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();

		_downloadCallback = null;
	}

	protected override void Started()
	{
		base.Started();

		// At once: through SetURL it would run after a URL given before the start and clear it.
		_SetURL(URL);
	}

	private UnityAction<bool> _downloadCallback;
	private void InvokeDownloadCallback(bool result)
	{
		if (_downloadCallback != null)
		{
			// The field is cleared before the call, so a callback that starts a new SetURL can
			// register its own callback without losing it.
			var cb = _downloadCallback;
			_downloadCallback = null;
			cb.Invoke(result);
		}
	}

	protected void SetSprite(string url, Texture2D texture)
	{
		// 캐시
		var sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0, 0), 100.0f);
		Util.AddToDictionary(_spriteCache, url, sprite);
		
		if(!IsDead)
			GetComponent<Image>().sprite = sprite;

		InvokeDownloadCallback(true);
	}
	
	
	
	
	
	protected virtual void _SetURL(string url, UnityAction<bool> cb = null)
	{
		_url = url;
		_downloadCallback = cb;

		if (string.IsNullOrEmpty(URL))
		{
			if (DefaultSprite != null)
				GetComponent<Image>().sprite = DefaultSprite;

			InvokeDownloadCallback(true);
			return;
		}
		
		// memory cache
		if (IsCached(url))
		{
			GetComponent<Image>().sprite = _spriteCache[URL];

			InvokeDownloadCallback(true);
		}
		// local cache
		else if (_localCache.ContainsKey(url))
		{
			
			try
			{
				var jsonString = _localCache.GetString(url);
				
				var data = MiniJSONLib.Json.Deserialize(jsonString) as IDictionary;

				if (data == null)
				{
					Download(url);
					return;
				}

				var path = GetImagePath(JsonUtil.GetString(data, "filePath"));
				var date = JsonUtil.GetInt64(data, "date", 0);
				if (string.IsNullOrEmpty(path) || !File.Exists(path))
				{
					Download(url);
					return;
				}

				// With the base ExpireTime of -1, this check never applies and local files stay
				// valid.
				if (ExpireTime > 0 && (Util.NowUnixTimeStamp() - date) > ExpireTime)
				{
					// 만료
					Download(url);
					return;
				}

				Common.Instance.ReadFileAsync(path, (bytes) =>
				{
					if (bytes == null) {
						Download(url);
						return;
					}
					var qIndex = url.IndexOf("?");
					var ext = Path.GetExtension(qIndex > -1 ? url.Substring(0, qIndex) : url).ToLower();
					
					// These files hold compressed data plus an extra dictionary, and its ext,
					// width and height let DataToTexture rebuild the texture.
					if (ext == ".cats" || ext == ".7z") // cats is custom
					{
						// CATS FORMAT
						
						var data1 = Cats.ReadCats(bytes);
						bytes = data1.data;
						if (bytes == null)
						{
							Download(url);
							return;
						}
						var extra = data1.extra;

						var extExtra = JsonUtil.GetString(extra, "ext");
						var width = JsonUtil.GetInt(extra, "width", 0);
						var height = JsonUtil.GetInt(extra, "height", 0);

						Common.Instance.DataToTexture(bytes, width, height, extExtra, (texture) =>
						{
							if (texture == null)
								Download(url);
							else
								SetSprite(url, texture);
						}, false, true);
					}
					else
					{
						// LoadImage replaces the 2x2 placeholder size with the decoded image's
						// size.
						var texture = new Texture2D(2, 2);
						if (bytes == null || !texture.LoadImage(bytes))
						{
							Download(url);
							return;
						}
						SetSprite(url, texture);
					}
				});
				
			}
			catch (Exception e)
			{
				Debug.LogWarning(e.Message);
				Download(url);
			}
		}
		// download
		else
		{
			Download(url);
		}
	}

	public void SetURL(string url, UnityAction<bool> cb = null)
	{
		OnStarted(()=>{
			_SetURL(url, cb);
		});
	}
	
	protected void Download(string url, bool resetRetry = true)
	{
		// A fresh call allows 3 retries, so at most 4 requests are made for one URL.
		if (resetRetry) _retryCount = 3;
		if (!IsDead)
			GetComponent<Image>().sprite = DefaultSprite;

		_url = url;
		_downloadURL = url;
		Common.Instance.DownloadImage(url, (sp, extra) =>
		{
			// A reply is dropped if another URL was set or downloaded since this request began.
			if (url != _url || url != _downloadURL) return;
			if (sp == null && _retryCount > 0)
			{
				_retryCount--;
				if (!IsDead) Download(url, false);
				return;
			}
			OnDownloaded(sp, extra);
		});
	}
	public static void Cache(string url, Sprite sp, IDictionary extra, int expire)
	{
		// 캐시
		Util.AddToDictionary(_spriteCache, url, sp);

		var data = new Dictionary<string, object>
				{
					{ "filePath", Guid.NewGuid().ToString("N") }, // save filePath
					{ "date",Util.NowUnixTimeStamp() },
					{ "texture", sp.texture },
					{ "expire", expire},
					{ "extra", extra},
				};

		Util.AddToDictionary(_tmp, url, data);
		SaveLocalCache();
	}
	protected virtual void OnDownloaded(Sprite sp, IDictionary extra)
	{
		if (sp != null)
		{
			if(!IsDead) GetComponent<Image>().sprite = sp;
			// This caches under the URL of the last Download call, which matches the URL of the
			// request that produced this result.
			Cache(_downloadURL, sp, extra, ExpireTime);

			InvokeDownloadCallback(true);
		}
		else
		{
			InvokeDownloadCallback(false);
		}
	}
}
