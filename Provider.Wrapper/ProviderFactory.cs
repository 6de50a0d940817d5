/*
 * Chooses the data provider implementation for a site and builds it with the site's active
 * address. Initialise stores the site and its primary or secondary address in static properties
 * that every instance shares. GetProvider loads the first stored site when none is set, then
 * switches on the site's provider type to build the matching data header.
 */
using DataAccess.Context;
using DataAccess.DataSource;
using Models.System;
using Models.System.Enumerations;
using Provider.Interfaces;
using System;
using System.Linq;

namespace Provider.Wrapper
{
  public class ProviderFactory
  {
    /// <summary>
    /// Static, so one site is shared by every factory instance for the life of the process.
    /// </summary>
    private static Site Site { get; set; }
    private static String ProviderAddress { get; set; }

    public static void Initialise(Site site = null)
    {
      if (site == null)
        throw new ArgumentNullException("[PROVIDER-FACTORY] There is no site in the site settings");

      // Site is set only after its address, so GetProvider never sees a site without one.
      if (site.ActiveProviderAddress == Models.System.Enumerations.ActiveProviderAddress.Primary)
      {
        // The primary address is not checked here. An empty one is rejected later by GetProvider.
        ProviderAddress = site.ProviderAddress;
        Site = site;
        return;
      }

      // Any setting other than Primary falls through to the secondary address, which must be
      // non-empty.
      if (String.IsNullOrEmpty(site.SecondaryProviderAddress))
        throw new ArgumentNullException("[PROVIDER-FACTORY] Site secondary provider address is null or empty");

      ProviderAddress = site.SecondaryProviderAddress;
      Site = site;
    }

    public IProviderHeader GetProvider()
    {
      if (Site == null)
      {
        // This runs only on first use. If no site is stored, FirstOrDefault returns null and
        // Initialise throws.
        using (var ds = new DataService(new DbContext()))
        {
          var mysite = ds.Site.GetAll().FirstOrDefault();
          Initialise(mysite);
        }
      }

      if (String.IsNullOrEmpty(ProviderAddress))
        throw new ArgumentNullException("Site Provider address --> Primary / Secondary address is empty.");

      switch (Site.ProviderType)
      {
        case ProviderType.JalleMex:
          return new JalleMex.DataHeader(ProviderAddress);
        case ProviderType.ACE:
          return new ACE.DataHeader(ProviderAddress);
        case ProviderType.VALVIVEL:
          return new VALVIVEL.DataHeader(ProviderAddress);
        case ProviderType.SolriDor:
          return new SolriDor.DataHeader(ProviderAddress);
        case ProviderType.Local:
          return new Local.DataHeader(ProviderAddress);
        // None and any unlisted value end in the same exception.
        case ProviderType.None:
          throw new ArgumentNullException("There is no provider set in the site settings");
        default:
          throw new ArgumentNullException("There is no provider set in the site settings");
      }
    }
  }
}
