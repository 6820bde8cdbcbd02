/*
 * Carries the newly created user and the role IDs assigned to it to handlers of a user-created
 * event.
 */
using System;
namespace Meltavex.Security
{
	public class UserCreatedEventArgs : EventArgs
	{
		public UserInfo User;

		public int[] RoleIds;

		public UserCreatedEventArgs(UserInfo userInfo, int[] roleIds)
		{
			User = userInfo;
			RoleIds = roleIds;
		}
	}
}
