/*
 * Root node that logs on to Microsoft Graph with the tenant and client credentials from its
 * provider configuration, then keeps a cMsGraphSharepoint built on that session. Resolving asks
 * for the list of teams and then requests group info for each team one at a time, wrapping each
 * result in a TreeNodeMsTeamsGroup. The display text, info text and last error are all read
 * through MsSharepoint.Base, so each is empty before a successful logon.
 */
using LORDALIX.Logging;
using LORDALIX.MsGraph;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace LiamTestTeams
{
  public class TreeNodeMsTeamsRoot : TreeNodeRoot
  {
    public cMsGraphSharepoint MsSharepoint;

    public TreeNodeMsTeamsRoot(LORDALIX.LIAM.cLiamProviderData Provider) : base(Provider)
    {
    }

    public override string ToString()
    {
      string RetVal = MsSharepoint?.Base?.Me?.DisplayName;
      return (RetVal ?? "");
    }

    public override string GetInfoText()
    {
      string RetVal = MsSharepoint?.Base?.Me?.PublisherDomain;
      return (RetVal ?? "");
    }

    /// <summary>
    /// MsSharepoint is assigned only after logon succeeds, so a failed logon leaves the previous
    /// value (null the first time). A null Credential throws, which is logged and gives false.
    /// </summary>
    public override async Task<bool> LogonAsync()
    {
      System.Reflection.MethodBase CM = System.Reflection.MethodInfo.GetCurrentMethod();
      cLogManager.LogMethodBegin(CM);

      try
      {
        cMsGraphBase MsGraph = new cMsGraphBase();

        cMsGraphLogonInfo LogonInfo = new cMsGraphLogonInfo()
        {
          Tenant = Provider.Domain,
          ClientID = Provider.Credential.Identification,
          ClientSecret = Provider.Credential.Secret,
        };

        bool isOk = await MsGraph.LogonAsync(LogonInfo);
        if (!isOk) return (false);

        MsSharepoint = new cMsGraphSharepoint(MsGraph);

        return (true);
      }
      catch (Exception E)
      {
        cLogManager.LogException(E);
        return (false);
      }
      finally
      {
        cLogManager.LogMethodEnd(CM);
      }
    }

    /// <summary>
    /// Always returns a list, never null: empty when there are no teams, and partial when an
    /// exception stops the loop. Before logon, MsSharepoint is null, so the call throws and the
    /// empty list is returned.
    /// </summary>
    public override async Task<List<TreeNodeBase>> ResolveAsync(bool ResolveAlways = false)
    {
      System.Reflection.MethodBase CM = System.Reflection.MethodInfo.GetCurrentMethod();
      cLogManager.LogMethodBegin(CM);

      List<TreeNodeBase> RetVal = new List<TreeNodeBase>();

      try
      {
        cMsGraphCollectionGroups lstTeams = await MsSharepoint.RequestTeamsListAsync();
        if ((lstTeams == null) || (lstTeams.Count == 0)) return (RetVal);

        foreach (string Entry in lstTeams.Values)
        {
          cMsGraphResultGroup Team = await MsSharepoint.RequestGroupInfoAsync(Entry);
          // Teams whose group info cannot be fetched are skipped instead of failing the whole
          // list.
          if (Team == null) continue;

          TreeNodeMsTeamsGroup Node = new TreeNodeMsTeamsGroup(this, Team);
          RetVal.Add(Node);
        }

        goto Success;
      }
      catch (Exception E)
      {
        cLogManager.LogException(E);
        goto Success;
      }
      finally
      {
        cLogManager.LogMethodEnd(CM);
      }

    // Reached from both the success path and the catch block, after finally has logged the method
    // end.
    Success:
      return (RetVal);
    }

    public override string getLastError()
    {
      string RetVal = MsSharepoint?.Base?.LastErrorMessage;
      return (RetVal ?? "");
    }
  }
}
