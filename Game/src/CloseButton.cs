/*
 * A ButtonHelper that accepts one click and then disables itself.
 */
using UnityEngine;

public class CloseButton : ButtonHelper
{
	protected override void Start()
	{
		base.Start();
		AutoDisable = 1;
	}
}
