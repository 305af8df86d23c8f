/*
 * Registers the weaving skill with xSkills during StartPre when both the XLib and xSkills forks
 * are enabled, re-syncs names, group and specialisation limit after assets finalize, and installs
 * NoWeavingSkills on dispose.
 */
using Vintagestory.API.Common;

namespace WeaversCraft;

public class XSkillsCompatSystem : ModSystem
{
    private ICoreAPI api = null!;

    public override double ExecuteOrder() => 0.3;

    public override void StartPre(ICoreAPI api)
    {
        this.api = api;
        if (!api.ModLoader.IsModEnabled("xlibfork") || !api.ModLoader.IsModEnabled("xskillsfork")) return;

        // Registration errors are logged rather than rethrown.
        try
        {
            XLibWeavingSkills.Register(api);
        }
        catch (System.Exception ex)
        {
            api.Logger.Error("[weaverscraft] Failed to register the weaving skill with xSkills: {0}", ex);
        }
    }

    public override void AssetsFinalize(ICoreAPI api)
    {
        // Once all assets are loaded, re-run the name/group lookups and the
        // specialisation-limit hookup.
        var xl = WeavingSkills.For(api) as XLibWeavingSkills;
        xl?.SyncGroupAndNames();
        xl?.EnsureSpecialisationLimit();
    }

    public override void Dispose()
    {
        // api is only set once StartPre has run.
        if (api != null) WeavingSkills.Set(api, new NoWeavingSkills());
    }
}
