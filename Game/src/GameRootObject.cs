/*
 * Rebuilds the in-game scene on request. Once started, it listens for the reload event and
 * destroys the current gameLayer and ui children. It then recentres the main camera, turns the
 * camera's board mask back on, and creates fresh copies of both from prefabs under this object.
 */
using System.Collections.Generic;
using UnityEngine;
using Firebase.Analytics;

public class GameRootObject : RootObject {
  protected override void Started () {
    base.Started();

    EventManager.AddListener(EventName.Game_RequestReload, OnRequestReload, this);
  }

  void OnRequestReload (object p) {
    var actorList = new List<Transform>();
    actorList.Add(transform.Find("gameLayer"));
    actorList.Add(transform.Find("ui"));

    for (int i = 0; i < actorList.Count; i++) {
      if (actorList[i] != null)
        TransformUtil.Destroy(actorList[i]);
    }

    Camera.main.transform.localPosition = Vector3.zero;
    Camera.main.transform.Find("globalBoardMask").gameObject.SetActive(true);

    var resource = Common.Instance.InstantiateResource<GameManager>("prefabs/ingame/gameLayer", transform);
    // These names are what the Find calls look up, so the next reload can locate and destroy these
    // copies.
    resource.name = "gameLayer";

    var gameUI = Common.Instance.InstantiateResource<GameUI>("prefabs/ingame/ui", transform);
    gameUI.GetComponent<Canvas>().worldCamera = Camera.main;
    gameUI.name = "ui";
  }
}
