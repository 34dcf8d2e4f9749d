/*
 * Builds every user-facing notice from account, connection and update state, as English or French
 * text chosen on each call from the session language. Each public method returns one Notice. It
 * carries a Key, a severity Kind, a title and body, flags such as Sticky or Quiet, and up to a few
 * NoticeActions. The account facts come from AccountInfo or ConnectRefusedException, with the
 * local account snapshot used where the server leaves a value out. Small helpers make the shared
 * pieces. They produce the upgrade and billing actions, the plan facts sentence, plan ranking and
 * date text, so related notices word those parts the same way. Several notices share a Key
 * ("plan", "free-time", "relay", "update", "subscription") while differing in kind and text.
 */
namespace TaltaVo.Services;

/// <summary>
/// What the apps say to the person using this computer, in English or French, built
/// from the server's structured answers (plan name plus numbers, "personal",
/// "team", "business", "pro"). One plain sentence, the one action that helps,
/// the facts behind it.
/// </summary>
public static class NoticeText
{
    /// <summary>
    /// Read again on every call, so a language change affects the next notice built. Only the exact
    /// value "fr" selects French; any other value, null included, gives English.
    /// </summary>
    private static bool Fr => AccountSession.Language == "fr";

    /// <summary>
    /// Both arguments are built before the choice, so both interpolated strings are always
    /// evaluated even though one is discarded.
    /// </summary>
    private static string F(string en, string fr) => Fr ? fr : en;

    /// <summary>Web pages the notices link to.</summary>
    public static string BillingUrl => "https://remotedesk.example/app/billing";
    /// <summary>
    /// Both web-page properties are read-only and rebuilt on each get, so no caller can change
    /// them.
    /// </summary>
    public static string DevicesUrl => "https://remotedesk.example/app";
    /// <summary>
    /// The second argument is a web address, and the third is left null here. The notices below set
    /// the third (for example "account", "log", "update", "settings:security") only when the second
    /// is null.
    /// </summary>
    private static NoticeAction Upgrade() => new(F("Upgrade", "Passer à un forfait supérieur"), "https://remotedesk.example/pricing", null);
    /// <summary>
    /// ManagePlan and AddSeats open the same billing page and differ only in their label.
    /// </summary>
    private static NoticeAction ManagePlan() => new(F("Manage plan", "Gérer le forfait"), BillingUrl, null);
    /// <summary>
    /// Every call builds a new action with text in the current language, so labels follow language
    /// changes.
    /// </summary>
    private static NoticeAction AddSeats() => new(F("Add sessions", "Ajouter des sessions"), BillingUrl, null);

    /// <summary>
    /// Paid accounts are offered two actions, Add sessions then Manage plan, while free accounts
    /// get the single Upgrade action.
    /// </summary>
    private static IReadOnlyList<NoticeAction> Upsell(bool paid)
        => paid ? new[] { AddSeats(), ManagePlan() } : new[] { Upgrade() };

    /// <summary>True when this device's account is on a paid plan right now.</summary>
    private static bool PaidNow => AccountSession.Account?.Plan is { } p && p != "personal";

    // ---------- session limits ----------

    public static Notice PlanLimit(ConnectRefusedException ex)
    {
        // Each value prefers the server's refusal, then the local account, then a default. For
        // example, with no plan in the refusal and a local label "Team", the text says "Team";
        // with no account at all, it says "Personal".
        var plan = ex.Plan ?? AccountSession.Account?.PlanLabel ?? "Personal";
        // An unknown limit becomes 0, which makes the body fall back to the exception's own
        // message instead of the worded sentence.
        var max = ex.Max ?? AccountSession.Account?.MaxSessions ?? 0;
        // A null Paid in the refusal uses PaidNow, which treats any plan other than "personal" as
        // paid and no account as free.
        var paid = ex.Paid ?? PaidNow;   // fresh from the server; fall back to the local account snapshot
        var title = F("Session limit reached", "Limite de sessions atteinte");
        // The sentence agrees with the count. With max 1 it reads "allows 1 session ... and it is
        // in use". With max 3 it reads "3 sessions ... and all are in use", and the French adds
        // the matching plural endings.
        var body = max > 0
            ? (paid
                ? F($"Your {plan} plan allows {max} session{(max > 1 ? "s" : "")} at the same time and {(max > 1 ? "all are" : "it is")} in use.",
                         $"Votre forfait {plan} permet {max} session{(max > 1 ? "s" : "")} simultanée{(max > 1 ? "s" : "")} et {(max > 1 ? "elles sont toutes" : "elle est")} utilisée{(max > 1 ? "s" : "")}.")
                : F($"The free plan allows {max} session{(max > 1 ? "s" : "")} at the same time and {(max > 1 ? "all are" : "it is")} in use. Upgrade for more sessions and no 30-minute limit.",
                         $"Le forfait gratuit permet {max} session{(max > 1 ? "s" : "")} simultanée{(max > 1 ? "s" : "")} et {(max > 1 ? "elles sont toutes" : "elle est")} utilisée{(max > 1 ? "s" : "")}. Passez à un forfait payant pour plus de sessions et sans limite de 30 minutes."))
            : ex.Message;
        // At most six holders are listed as bullets, and any beyond that collapse into one "• …"
        // line. So 8 holders give 6 named lines plus the ellipsis line. The closing advice appears
        // only when there is at least one holder.
        if (ex.Holders.Count > 0)
            body += "\n" + F("In use now:", "En cours :") + "\n" + string.Join("\n", ex.Holders.Take(6).Select(h => "• " + h))
                  + (ex.Holders.Count > 6 ? "\n• …" : "")
                  + "\n" + F("End one of them to free a session.", "Terminez-en une pour libérer une session.");
        // Sticky, and its actions depend on the same paid value used for the wording.
        return new Notice { Key = "plan-limit", Kind = NoticeKind.Warning, Title = title, Body = body, Sticky = true, Actions = Upsell(paid) };
    }

    /// <summary>
    /// The minutes value is inserted as given, with no check for zero or negative counts. The Key
    /// matches FreeTimeUp.
    /// </summary>
    public static Notice FreeTimeLeft(int minutes) => new()
    {
        Key = "free-time",
        Kind = NoticeKind.Warning,
        Title = F($"Free session ends in {minutes} min", $"La session gratuite se termine dans {minutes} min"),
        Body = F("Free sessions last 30 minutes (you can reconnect). Paid plans have no time limit.",
                      "Les sessions gratuites durent 30 minutes (vous pouvez vous reconnecter). Les forfaits payants n'ont aucune limite de temps."),
        Actions = new[] { Upgrade() },
    };

    /// <summary>
    /// Differs from FreeTimeLeft in being Sticky, with a title and body stating the limit was
    /// reached.
    /// </summary>
    public static Notice FreeTimeUp() => new()
    {
        Key = "free-time",
        Kind = NoticeKind.Warning,
        Title = F("Free session time is up", "Temps de session gratuite écoulé"),
        Body = F("The 30-minute limit of the free plan was reached. Reconnect to keep going, or upgrade to work without interruptions.",
                      "La limite de 30 minutes du forfait gratuit est atteinte. Reconnectez-vous pour continuer, ou passez à un forfait payant pour travailler sans interruption."),
        Sticky = true,
        Actions = new[] { Upgrade() },
    };

    // ---------- account ----------

    public static Notice SignedOutByServer() => new()
    {
        Key = "signed-out",
        Kind = NoticeKind.Warning,
        Title = F("You were signed out", "Vous avez été déconnecté de votre compte"),
        Body = F("Your sign-in expired or was ended from the website. Until you sign in again, this device works as a free device (2 sessions, 30 minutes each) and your devices list is hidden.",
                      "Votre connexion a expiré ou a été fermée depuis le site. Tant que vous ne vous reconnectez pas, cet appareil fonctionne comme un appareil gratuit (2 sessions de 30 minutes) et la liste de vos appareils est masquée."),
        Sticky = true,
        Actions = new[] { new NoticeAction(F("Sign in", "Se connecter"), null, "account") },
    };

    /// <summary>
    /// Neither sticky nor given any action, since the body says retries happen on their own.
    /// </summary>
    public static Notice AccountUnreachable() => new()
    {
        Key = "account-offline",
        Kind = NoticeKind.Warning,
        Title = F("Can't reach your account", "Impossible de joindre votre compte"),
        Body = F("TaltaVo couldn't renew your sign-in (no internet or the service is busy). Connections work meanwhile, but with the free plan's limits. It retries on its own.",
                      "TaltaVo n'a pas pu renouveler votre connexion (pas d'Internet ou service occupé). Les connexions fonctionnent en attendant, mais avec les limites du forfait gratuit. Nouvel essai automatique."),
    };

    /// <summary>
    /// Quiet success notice using Key "plan", the same key PlanChanged uses.
    /// </summary>
    public static Notice SignedIn(AccountInfo a) => new()
    {
        Key = "plan",
        Kind = NoticeKind.Success,
        Title = F("Signed in · " + a.PlanLabel + " plan", "Connecté · forfait " + a.PlanLabel),
        Body = PlanFacts(a),
        Quiet = true,
    };

    /// <summary>
    /// oldLabel only adds a "Before:" prefix when not null; oldPlan only feeds the rank comparison.
    /// </summary>
    public static Notice PlanChanged(string? oldPlan, string? oldLabel, AccountInfo a)
    {
        // Uses >=, so an equal rank counts as an upgrade. Moving team (2) to pro (1) is a
        // downgrade. That gives a Warning with Upsell(true), since pro is not "personal". Moving
        // to "personal" gives Upsell(false), a single Upgrade action.
        var up = PlanRank(a.Plan) >= PlanRank(oldPlan);
        return new Notice
        {
            Key = "plan",
            Kind = up ? NoticeKind.Success : NoticeKind.Warning,
            Title = F("Your plan is now " + a.PlanLabel, "Votre forfait est maintenant " + a.PlanLabel),
            Body = (oldLabel != null ? F($"Before: {oldLabel}. ", $"Avant : {oldLabel}. ") : "") + PlanFacts(a),
            Actions = up ? Array.Empty<NoticeAction>() : Upsell(a.Plan != "personal"),
        };
    }

    /// <summary>
    /// Only the exact plan "personal" gets the 30-minute wording. Every other value, null included,
    /// is described as having no time limit.
    /// </summary>
    private static string PlanFacts(AccountInfo a)
        => a.Plan == "personal"
            ? F($"{a.MaxSessions} sessions at once, 30 minutes each, {a.MaxDevices} devices.",
                     $"{a.MaxSessions} sessions simultanées de 30 minutes, {a.MaxDevices} appareils.")
            : F($"{a.MaxSessions} sessions at once, no time limit, {a.MaxDevices} devices.",
                     $"{a.MaxSessions} sessions simultanées, sans limite de temps, {a.MaxDevices} appareils.");

    /// <summary>
    /// Sticky. It offers device management first, then Upgrade for "personal" or Manage plan for
    /// any other plan.
    /// </summary>
    public static Notice DeviceNotListed(AccountInfo a) => new()
    {
        Key = "device-limit",
        Kind = NoticeKind.Warning,
        Title = F("This device isn't in your account", "Cet appareil n'est pas dans votre compte"),
        Body = F($"Your {a.PlanLabel} plan allows {a.MaxDevices} devices and all are used, so this one can't be reached from your other devices. Remove an old device or upgrade.",
                      $"Votre forfait {a.PlanLabel} permet {a.MaxDevices} appareils et ils sont tous utilisés : celui-ci ne peut pas être joint depuis vos autres appareils. Retirez un ancien appareil ou passez à un forfait supérieur."),
        Sticky = true,
        Actions = new[] { new NoticeAction(F("Manage devices", "Gérer les appareils"), DevicesUrl, null), a.Plan == "personal" ? Upgrade() : ManagePlan() },
    };

    /// <summary>
    /// Only reports the counts it is given; whether the account is near its limit is decided by the
    /// caller.
    /// </summary>
    public static Notice DevicesNearLimit(AccountInfo a) => new()
    {
        Key = "device-near-limit",
        Kind = NoticeKind.Info,
        Title = F("Almost at your device limit", "Presque à la limite d'appareils"),
        Body = F($"{a.Devices} of {a.MaxDevices} devices used on your {a.PlanLabel} plan.",
                      $"{a.Devices} appareils sur {a.MaxDevices} utilisés avec votre forfait {a.PlanLabel}."),
        Quiet = true,
        Actions = new[] { new NoticeAction(F("Manage devices", "Gérer les appareils"), DevicesUrl, null) },
    };

    // ---------- subscription ----------

    public static Notice? Subscription(AccountInfo a)
    {
        // Converts to local time and formats with the fr-CA or en-CA culture, day first in French
        // and month first in English. A null date gives an empty string. DateText produces the
        // same text.
        string On(DateTime? d) => d is { } x ? x.ToLocalTime().ToString(Fr ? "d MMMM yyyy" : "MMMM d, yyyy", Fr ? new System.Globalization.CultureInfo("fr-CA") : new System.Globalization.CultureInfo("en-CA")) : "";
        // A status matching no case, or a case whose when-condition fails, reaches the final
        // return null.
        switch (a.Status)
        {
            // A trial with no end date does not match here and yields no notice.
            case "trialing" when a.TrialEnds is { } trialEnd:
                {
                    // Rounds the remaining days up, so 1.2 days left reads as 2. A trial already
                    // past its end clamps to 0 and is shown as ending today.
                    var days = Math.Max(0, (int)Math.Ceiling((trialEnd - DateTime.UtcNow).TotalDays));
                    // Trials more than a week from their end produce no notice.
                    if (days > 7) return null;
                    // At two days or fewer the notice becomes a sticky Warning; from three to
                    // seven days it is a non-sticky Info.
                    return new Notice
                    {
                        Key = "subscription",
                        Kind = days <= 2 ? NoticeKind.Warning : NoticeKind.Info,
                        Title = days != 0
                            ? F($"Your trial ends in {days} day{(days > 1 ? "s" : "")}", $"Votre essai se termine dans {days} jour{(days > 1 ? "s" : "")}")
                            : F("Your trial ends today", "Votre essai se termine aujourd'hui"),
                        Body = F($"Your {a.PlanLabel} trial ends on {On(trialEnd)}. Add a payment method to keep your plan without interruption.",
                                      $"Votre essai {a.PlanLabel} se termine le {On(trialEnd)}. Ajoutez un moyen de paiement pour garder votre forfait sans interruption."),
                        Sticky = days <= 2,
                        Actions = new[] { ManagePlan() },
                    };
                }
            // A past-due and an unpaid subscription share one sticky Error notice.
            case "past_due":
            // Shares the notice built for "past_due".
            case "unpaid":
                return new Notice
                {
                    Key = "subscription",
                    Kind = NoticeKind.Error,
                    Title = F("Payment failed", "Échec du paiement"),
                    Body = F($"We couldn't charge your card for your {a.PlanLabel} plan. Update your payment method to keep your sessions and devices.",
                                  $"Nous n'avons pas pu débiter votre carte pour votre forfait {a.PlanLabel}. Mettez à jour votre moyen de paiement pour garder vos sessions et vos appareils."),
                    Sticky = true,
                    Actions = new[] { new NoticeAction(F("Update payment", "Mettre à jour le paiement"), BillingUrl, null) },
                };
            // The when-clause covers all three statuses. An active status matches only with
            // CancelAtPeriodEnd set, and both cancel spellings match as they are. In every case
            // the plan must not be "personal", and PeriodEnds must be present and not yet passed.
            case "active" or "canceled" or "cancelled" when (a.Status != "active" || a.CancelAtPeriodEnd) && a.Plan != "personal" && a.PeriodEnds is { } ends && ends >= DateTime.UtcNow:
                return new Notice
                {
                    Key = "subscription",
                    Kind = NoticeKind.Warning,
                    Title = F("Your subscription is cancelled", "Votre abonnement est annulé"),
                    Body = F($"Your {a.PlanLabel} plan stays active until {On(ends)}, then this account moves to the free plan.",
                                  $"Votre forfait {a.PlanLabel} reste actif jusqu'au {On(ends)}, puis ce compte passe au forfait gratuit."),
                    Actions = new[] { new NoticeAction(F("Keep my plan", "Garder mon forfait"), BillingUrl, null) },
                };
        }
        // Covers any other status, including a cancellation whose period has already ended.
        return null;
    }

    // ---------- connections ----------

    public static Notice? Refused(ConnectRefusedException ex, string target)
    {
        // A plan-limit refusal is handed to PlanLimit, so both paths build the same notice.
        if (ex.IsPlanLimit) return PlanLimit(ex);
        // Only the code "ratelimit" gets its own notice.
        if (ex.Code == "ratelimit")
            return new Notice
            {
                Key = "ratelimit",
                Kind = NoticeKind.Error,
                Title = F("Too many refused attempts", "Trop de tentatives refusées"),
                Body = F("For safety, connections from this network are paused for 10 minutes after several refused attempts (wrong password or denied requests).",
                              "Par sécurité, les connexions depuis ce réseau sont suspendues 10 minutes après plusieurs tentatives refusées (mauvais mot de passe ou demandes refusées)."),
            };
        // Any other refusal produces no notice here.
        return null;
    }

    /// <summary>
    /// Key "relay" is shared with RelayBack, which has the Success kind.
    /// </summary>
    public static Notice RelayDown() => new()
    {
        Key = "relay",
        Kind = NoticeKind.Warning,
        Title = F("Not connected to the TaltaVo network", "Non connecté au réseau TaltaVo"),
        Body = F("Check this computer's internet connection. Until it's back, this computer can't be reached and can't connect by ID. Retrying on its own.",
                      "Vérifiez la connexion Internet de cet ordinateur. En attendant, il ne peut pas être joint ni se connecter par ID. Nouvel essai automatique."),
    };

    /// <summary>
    /// Same Key as RelayDown, with success text.
    /// </summary>
    public static Notice RelayBack() => new()
    {
        Key = "relay",
        Kind = NoticeKind.Success,
        Title = F("Back online", "De nouveau en ligne"),
        Body = F("Connected to the TaltaVo network again.", "Reconnecté au réseau TaltaVo."),
    };

    /// <summary>
    /// Both arguments are used as given: who goes into the title and how becomes the whole body,
    /// untranslated.
    /// </summary>
    public static Notice Incoming(string who, string how) => new()
    {
        Key = "",
        Kind = NoticeKind.Info,
        Title = F(who + " connected to this computer", who + " est connecté à cet ordinateur"),
        Body = how,
    };

    /// <summary>
    /// Quiet, with only a title and no body or actions.
    /// </summary>
    public static Notice IncomingEnded(string who) => new()
    {
        Key = "",
        Kind = NoticeKind.Info,
        Title = F(who + " disconnected", who + " s'est déconnecté"),
        Quiet = true,
    };

    /// <summary>
    /// Quiet Info notice whose one action has no web page and the target "settings:security".
    /// </summary>
    public static Notice UnattendedOff() => new()
    {
        Key = "unattended",
        Kind = NoticeKind.Info,
        Title = F("Unattended access is off", "L'accès sans surveillance est désactivé"),
        Body = F("Someone must accept each connection on this computer. Set a password (or sign in to your account) to reach it when nobody is there.",
                      "Quelqu'un doit accepter chaque connexion sur cet ordinateur. Définissez un mot de passe (ou connectez-vous à votre compte) pour le joindre quand personne n'est là."),
        Quiet = true,
        Actions = new[] { new NoticeAction(F("Set a password", "Définir un mot de passe"), null, "settings:security") },
    };

    /// <summary>
    /// The Key is "host:" plus the title, so problems with the same title share a key and different
    /// titles get separate ones. Title and body are shown as passed in, not translated.
    /// </summary>
    public static Notice HostProblem(string title, string body) => new()
    {
        Key = "host:" + title,
        Kind = NoticeKind.Error,
        Title = title,
        Body = body,
        Actions = new[] { new NoticeAction(F("Show log", "Afficher le journal"), null, "log") },
    };

    /// <summary>
    /// Quiet, and the body is the caller's text unchanged.
    /// </summary>
    public static Notice TeamPolicy(string what) => new()
    {
        Key = "policy",
        Kind = NoticeKind.Info,
        Title = F("Your team's rules apply", "Les règles de votre équipe s'appliquent"),
        Body = what,
        Quiet = true,
    };

    /// <summary>
    /// A mandatory update raises the kind to Warning, makes the notice sticky, and prefixes a
    /// "required" sentence. Release notes longer than 300 characters are cut to 300 with "…"
    /// appended, so 450 characters show as 300 plus the ellipsis. Empty notes add no line.
    /// </summary>
    public static Notice UpdateAvailable(UpdateInfo u, bool installsItself) => new()
    {
        Key = "update",
        Kind = u.Mandatory ? NoticeKind.Warning : NoticeKind.Info,
        Title = u.Mandatory
            ? F("Important update: TaltaVo " + u.Version, "Mise à jour importante : TaltaVo " + u.Version)
            : F("TaltaVo " + u.Version + " is available", "TaltaVo " + u.Version + " est disponible"),
        Body = (u.Mandatory ? F("This update is required (security or compatibility). ", "Cette mise à jour est requise (sécurité ou compatibilité). ") : "")
             + (installsItself ? F("It installs on its own when nobody is connected.", "Elle s'installe d'elle-même quand personne n'est connecté.") : F("Press Install now to update.", "Appuyez sur Installer maintenant pour mettre à jour."))
             + (u.Notes.Length > 0 ? "\n" + (u.Notes.Length > 300 ? u.Notes[..300] + "…" : u.Notes) : ""),
        Sticky = u.Mandatory,
        Actions = new[] { new NoticeAction(F("Install now", "Installer maintenant"), null, "update") },
    };

    /// <summary>
    /// The caller's reason comes first, followed by the download hint.
    /// </summary>
    public static Notice UpdateFailed(string why) => new()
    {
        Key = "update",
        Kind = NoticeKind.Error,
        Title = F("The update couldn't be installed", "La mise à jour n'a pas pu être installée"),
        Body = why + "\n" + F("You can download the latest version from remotedesk.example.", "Vous pouvez télécharger la dernière version sur remotedesk.example."),
        Actions = new[] { new NoticeAction(F("Download", "Télécharger"), "https://remotedesk.example/download", null) },
    };

    /// <summary>
    /// Shares Key "update" with UpdateAvailable and UpdateFailed.
    /// </summary>
    public static Notice Updating(string version) => new()
    {
        Key = "update",
        Kind = NoticeKind.Info,
        Title = F($"Installing TaltaVo {version}…", $"Installation de TaltaVo {version}…"),
        Body = F("TaltaVo restarts by itself in a moment.", "TaltaVo redémarre de lui-même dans un instant."),
    };

    /// <summary>
    /// Ranks pro 1, team 2, business 3. "personal", null and any unrecognised plan all rank 0 and
    /// so compare as equal.
    /// </summary>
    internal static int PlanRank(string? p) => p switch { "pro" => 1, "team" => 2, "business" => 3, _ => 0 };
    /// <summary>
    /// Same formatting as the local On helper in Subscription. A null date returns an empty string.
    /// </summary>
    internal static string DateText(DateTime? d) => d is { } x ? x.ToLocalTime().ToString(Fr ? "d MMMM yyyy" : "MMMM d, yyyy", Fr ? new System.Globalization.CultureInfo("fr-CA") : new System.Globalization.CultureInfo("en-CA")) : "";
}
