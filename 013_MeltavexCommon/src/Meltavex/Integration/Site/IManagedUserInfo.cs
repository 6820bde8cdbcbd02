namespace Meltavex.Integration.Site {

  /// <summary>
  ///   Provides operations for retrieving <see cref="ManagedUserInfo"/>.
  /// </summary>
  public interface IManagedUserInfo {

    /// <summary>
    ///   Retrieves the records that match the given filter.
    /// </summary>
    /// 
    /// <param name="filter">
    ///   The filter to use to retrieve records.
    /// </param>
    /// 
    /// <returns>
    ///   An array of <see cref="ManagedUserInfo"/> instances.
    /// </returns>
    ManagedUserInfo[] GetManagedUserInfo(ManagedUserInfoFilter filter);

  }

}
