/*
 * Holds the fixed content of the guided tour: an ordered array of French pages. Each page pairs a
 * section label and a title with a lead paragraph, step instructions, a two-line worked example
 * and a closing tip. TutorialSession sizes its visited flags from the length of Pages and treats
 * the last entry as the finishing page. The order here is therefore the order the user walks, and
 * adding or removing a page changes what must be seen before finishing. Nothing is computed from
 * the texts, so changing the tour means editing these literals.
 */
using System.Windows;

namespace Obronex.Meter;

/// <summary>
/// One screen of the tour. Id is a short lowercase key, distinct for each page in Pages. Section
/// repeats across consecutive pages, for example Combat from dps through pvp. Lead is the paragraph
/// under Title. Instructions is an array of separate lines whose length varies: two on welcome,
/// four on session, guild, daily, alerts, settings and ready, and three elsewhere. Example has two
/// lines on every page here.
/// </summary>
internal sealed record TutorialPage(
    string Id, string Section, string Title, string Lead, string[] Instructions,
    string ExampleTitle, string[] Example, string Tip);

internal static class TutorialGuide
{
    /// <summary>
    /// Integer revision of the page content. TutorialReceipt records an int Revision alongside its
    /// completed step list.
    /// </summary>
    internal const int Revision = 1;
    /// <summary>
    /// Eighteen pages, from welcome, which TutorialSession marks as seen when created, to ready,
    /// the only index at which it allows finishing. Inserting or moving pages shifts the indexes
    /// that TutorialSession.Visit checks. The field is readonly, but the array and its inner string
    /// arrays remain mutable. The example figures agree with each other: dps gives 720 000 damage
    /// over 60 seconds as 12 000 DPS, and 180 000 as 25 % of it (180 000 / 720 000 = 0.25).
    /// Training repeats 720 000 → 12 000 for the one-minute mode, which TrainingRun freezes at 60
    /// seconds.
    /// </summary>
    internal static readonly TutorialPage[] Pages =
    [
        new("welcome", "Bienvenue", "Ton compagnon pour AION 2",
            "AionLive réunit le suivi des combats, le radar de proximité et les outils Obronex dans des fenêtres à placer autour du jeu.",
            [
                "Ce parcours présente chaque fonction avec un exemple. Il ne lance aucune capture et ne demande aucune dépense en jeu.",
                "Parcours les rubriques dans l’ordre. À la dernière étape, valide pour ouvrir AionLive. Tu peux revenir en arrière à tout moment."
            ],
            "Une session avec AionLive",
            [
                "Préparer une sortie de guilde → suivre le combat → retrouver le bilan détaillé.",
                "Pendant le farm : radar, quotidiens et endurance restent à portée de main."
            ],
            "Les chiffres et personnages des exemples sont fictifs. Rien n’est envoyé sur Obronex ou Discord depuis ce tutoriel."),
        new("toolbar", "Prise en main", "La barre et les fenêtres",
            "La barre donne accès aux modules. Un clic sur une icône ouvre ou masque sa fenêtre.",
            [
                "Déplace une fenêtre par son titre. Le cadenas orange indique qu’elle est verrouillée. Déverrouille-la pour la déplacer.",
                "Réduis la barre avec sa flèche. L’horloge et le ping restent lisibles. Les options d’affichage règlent taille, transparence et position.",
                "Le mode clics traversants laisse les clics atteindre le jeu. Configure son raccourci pour pouvoir récupérer les fenêtres."
            ],
            "Ouvrir et ranger",
            [
                "DPS → ouvrir le compteur ; Radar → ouvrir la liste de monstres ; Quotidien → consulter les activités.",
                "Place les fenêtres, puis verrouille-les. Utilise une capture d’écran pour inclure les panneaux dans un partage de bureau compatible."
            ],
            "Un module masqué reste différent d’une capture en pause. Évite d’activer les clics traversants avant d’avoir défini ton raccourci."),
        new("capture", "Prise en main", "Démarrer et reconnaître le personnage",
            "En mode Local, AionLive reçoit les données du jeu et identifie ton personnage, les combats et les monstres.",
            [
                "AionLive reçoit les données du jeu installé sur ce PC. La capture locale nécessite Npcap, proposé dans Paramètres → Capture.",
                "Lance AION et connecte ton personnage. L’identité peut arriver après la connexion ou les premiers échanges du jeu.",
                "Avec plusieurs personnages, Session et Accueil suivent l’identité reconnue. Pour le compte Obronex, enregistre les personnages avec la bonne classe et le bon serveur."
            ],
            "Changer de personnage",
            [
                "Blazor connecté → les informations du personnage reconnu sont utilisées.",
                "Connexion sur un autre personnage → l’identité change quand le jeu transmet ses nouvelles données."
            ],
            "Un tiret ou « en attente » signifie que la donnée manque. Ouvre le panneau correspondant dans le jeu ; si nécessaire, reconnecte le personnage en laissant AionLive ouvert."),
        new("dps", "Combat", "Lire le DPS et les compétences",
            "Le DPS Meter affiche les dégâts captés, le temps de combat et les joueurs du combat selon tes filtres.",
            [
                "La ligne d’un joueur montre les mesures activées : DPS, dégâts, part du total, critiques et morts lorsqu’elles sont disponibles.",
                "Clique sur sa ligne pour ouvrir les compétences et leurs statistiques : dégâts, coups, critiques et autres types de coups observés.",
                "Les options Combat permettent de choisir les mesures et les joueurs affichés. Le compteur normal peut contenir plusieurs joueurs."
            ],
            "Comprendre un résultat",
            [
                "720 000 dégâts sur 60 secondes = 12 000 DPS moyen.",
                "Une compétence à 180 000 dégâts représente 25 % de ces dégâts. Le détail permet de comparer sa contribution aux autres."
            ],
            "Le DPS moyen dépend de la durée du combat. Compare des essais de même durée et vérifie la cible et le mode avant de tirer une conclusion."),
        new("training", "Combat", "Le mannequin : uniquement toi",
            "Le mode mannequin isole tes dégâts et tes compétences. Les autres joueurs présents sur le mannequin sont exclus de ton résultat et de son partage.",
            [
                "Choisis Temps libre ou 1 minute dans le panneau mannequin. Recommencer lance un nouvel essai.",
                "À 60 secondes, le mode 1 minute fige le résultat DPS. Le radar, les ressources et les autres lectures continuent.",
                "Détails ouvre tes compétences. Session donne accès aux essais enregistrés et à leur partage."
            ],
            "Un essai d’une minute",
            [
                "Toi : 720 000 dégâts → 12 000 DPS. Les dégâts d’un joueur voisin ne s’ajoutent pas à ton essai.",
                "À 1:00, ton bilan reste figé ; les compteurs quotidiens et le radar peuvent encore évoluer."
            ],
            "La pause du mannequin concerne son résultat DPS. Le bouton de pause générale de la capture agit plus largement."),
        new("session", "Combat", "Historique et partage Discord",
            "Retrouve tes combats dans Session, puis choisis le bilan à exporter ou à partager.",
            [
                "Depuis le mannequin, ouvre Session. Sélectionne un combat dans l’historique pour revoir ses résultats.",
                "Connecte ton compte Obronex dans Paramètres → Compte. Session retrouve le Discord associé et permet de choisir le serveur et le salon accessibles.",
                "Le partage Discord produit une image avec les compétences, les statistiques détaillées, le GS et la puissance de combat disponibles.",
                "Vérifie le combat et la destination avant d’envoyer. Un bilan mannequin reste personnel, même si l’ancien historique contenait d’autres joueurs."
            ],
            "Préparer un bilan",
            [
                "Session → choisir l’essai → vérifier les résultats → choisir le salon → Envoyer sur Discord.",
                "Depuis l’historique de Session, tu peux aussi exporter le combat en JSON. Aucun partage n’est automatique."
            ],
            "Le tutoriel ne connecte aucun compte et n’envoie aucun message. Les données de GS et de puissance ne sont affichées que lorsqu’elles sont connues."),
        new("pvp", "Combat", "Le PvP Tracker",
            "Ce module regroupe les échanges PvP captés et les statistiques disponibles des joueurs concernés.",
            [
                "Ouvre PvP depuis la barre. Les données apparaissent lorsque le moteur identifie des échanges entre joueurs.",
                "Consulte les dégâts et les compétences observées. Les options PvP permettent de régler son affichage et son ouverture automatique.",
                "Il ne faut pas confondre ce module avec le mannequin : ce sont des contextes et des statistiques distincts."
            ],
            "Un échange PvP",
            [
                "Joueur A inflige 18 000 dégâts à Joueur B → l’échange alimente le suivi PvP si le jeu transmet les données nécessaires.",
                "En l’absence d’échange reconnu, le panneau reste en attente plutôt que d’inventer un adversaire."
            ],
            "Le suivi PvP est indiqué en bêta. Une absence de donnée n’est pas la preuve qu’aucune action n’a eu lieu."),
        new("radar", "Exploration", "Radar et boussole",
            "Le radar affiche les monstres réellement détectés autour du personnage, sans repères sur les cartes.",
            [
                "Ouvre Radar pour consulter les types de monstres et leur nombre.",
                "Clique sur un monstre pour le suivre avec la boussole. Reclique pour revenir au plus proche.",
                "La boussole utilise les positions reçues. Les données absentes ou trop anciennes restent inconnues ; aucune calibration de carte n’est demandée."
            ],
            "Trouver une cible",
            [
                "Deux monstres détectés → deux lignes dans le radar.",
                "Le compteur indique les individus encore observés, sans consulter la collection."
            ],
            "La direction affichée est absolue, nord en haut, et ne suit pas la rotation de la caméra."),
        new("character", "Obronex", "Accueil : ton personnage et son équipement",
            "L’onglet Personnage présente les informations publiques et l’équipement du personnage associé.",
            [
                "Choisis le personnage approprié et vérifie son serveur. L’identité reconnue en jeu peut faire suivre le personnage courant.",
                "Consulte le niveau, le GS, la puissance connue, les armes, armures et accessoires. Actualiser demande une nouvelle lecture des informations publiques.",
                "Les informations du profil public et le build enregistré sur Obronex sont distincts. Un délai de mise à jour à la source peut subsister."
            ],
            "Après un changement d’équipement",
            [
                "Tu équipes une nouvelle arme dans le jeu → ouvre Accueil → Personnage → Actualiser.",
                "Quand le profil public fournit la nouvelle pièce, elle apparaît avec les informations reçues."
            ],
            "Vérifie le nom et le serveur avant de comparer ton équipement. Une information publique en cache peut arriver après le changement réel en jeu."),
        new("map", "Obronex", "La carte et les ressources en français",
            "Accueil → Carte permet d’explorer les données cartographiques Obronex : ressources, monstres et autres catégories disponibles.",
            [
                "Choisis une zone, recherche un nom et utilise les catégories pour alléger la carte.",
                "Zoome avec la molette et déplace la carte en la faisant glisser. Les icônes distinguent les types de lieux.",
                "Cette carte de consultation n’affiche aucun ping automatique."
            ],
            "Chercher une ressource",
            [
                "Carte → sélectionner la zone → catégorie Ressources → rechercher le nom en français.",
                "Choisir un repère permet de retrouver le lieu référencé. Il ne certifie pas qu’une ressource est disponible à cet instant."
            ],
            "Utilise le radar pour les observations du jeu et la carte Obronex pour préparer un trajet ou rechercher un lieu."),
        new("ranking", "Obronex", "Classement et fiche d’un joueur",
            "Le classement permet de rechercher des personnages et d’ouvrir leur fiche détaillée.",
            [
                "Ouvre Accueil → Classement. Recherche un nom et utilise les filtres de région, classe ou tri disponibles.",
                "Clique sur un joueur pour consulter ses informations, son équipement et les détails fournis par sa fiche.",
                "Le classement et les fiches sont chargés depuis les services Obronex. La dernière actualisation et la disponibilité de la source comptent."
            ],
            "Consulter un équipement",
            [
                "Rechercher « Exemple » → vérifier le serveur → cliquer sur la ligne avec son avatar.",
                "Comparer les pièces et les statistiques connues au lieu de se limiter au rang ou au GS."
            ],
            "Un classement n’est pas un relevé instantané de tout le jeu. Actualise si nécessaire et laisse la fiche terminer son chargement."),
        new("guild", "Obronex", "Guilde : événements, calendrier et rosters",
            "L’espace Guilde rassemble les membres, les sorties, le calendrier, les inscriptions et les équipes.",
            [
                "Connecte le bon compte Obronex. Les membres peuvent consulter les événements, s’inscrire et retrouver leurs affectations de roster.",
                "Ouvre un événement en cours ou à venir, vérifie la date et le rôle, puis utilise M’inscrire. Consulte ensuite ton inscription et ton groupe.",
                "Les chefs, administrateurs et modérateurs disposent des actions de gestion autorisées : créer, modifier ou organiser les sorties et les rosters.",
                "Les sections peuvent être réduites pour garder la vue compacte. Discord Raid et les actions Discord dépendent des accès et de la configuration de la guilde."
            ],
            "Préparer la sortie du soir",
            [
                "Calendrier → ouvrir la sortie Raid → choisir son rôle → M’inscrire → retrouver son roster assigné.",
                "Un responsable prépare les groupes ; un membre consulte son affectation sans disposer automatiquement des commandes de gestion."
            ],
            "Une action de publication ou de modification concerne ta vraie guilde. Ici, ce sont uniquement des exemples et aucun événement n’est créé."),
        new("daily", "Suivi du personnage", "Quotidien : ressources et activités",
            "Le panneau Quotidien regroupe les compteurs reçus du personnage et les activités du jour ou de la semaine.",
            [
                "Consulte l’Odyle, ses réserves connues, les clés et entrées disponibles, puis les plafonds de Kinah et de points d’Abysse.",
                "Les rubriques Aujourd’hui et Cette semaine regroupent les missions, entrées, récompenses et limites prises en charge.",
                "Les missions et ordres de vocation sont suivis à partir des tableaux reçus du jeu. « Pas encore lu » ou « Non disponible » signale une information absente.",
                "Les plafonds Kinah/Abysse concernent les gains suivis pour la période ; ils ne représentent pas nécessairement le total possédé en inventaire."
            ],
            "Lire ses priorités",
            [
                "Missions de vocation : 3 / 5 ; entrées : 2 / 14 ; Kinah suivis : 25 000 / 1 000 000.",
                "Une ligne encore inconnue reste inconnue. Elle ne doit pas être interprétée comme zéro ou comme une activité terminée."
            ],
            "Après un lancement en cours de session, les états initiaux peuvent manquer. Ouvre les panneaux du jeu ou reconnecte le personnage sans dépenser pour tester."),
        new("endurance", "Suivi du personnage", "Endurance et vol",
            "Le panneau Endurance/Vol affiche les valeurs captées du personnage, avec une jauge d’esquives et une barre de vol.",
            [
                "Ouvre Endurance depuis la barre. Les segments représentent les esquives disponibles lorsque l’endurance est connue.",
                "La barre de vol suit l’état reçu. Une valeur en attente reste affichée comme inconnue, sans inventer un total.",
                "Le suivi est natif à AionLive : garder Shugo ouvert n’est pas nécessaire. Une reconnexion peut être utile si les valeurs initiales n’ont pas été reçues."
            ],
            "Suivre une esquive",
            [
                "9 / 9 esquives → utiliser une esquive dans le jeu → la jauge évolue lorsque le changement est capté.",
                "Vol plein → un bref vol fait varier la barre si le jeu transmet sa nouvelle valeur."
            ],
            "Ces jauges servent à consulter l’état observé. Elles ne déclenchent ni esquive ni vol à ta place."),
        new("timers", "Autres outils", "Minuteurs, groupe et points de vie",
            "Les petits panneaux complètent le combat sans encombrer l’écran.",
            [
                "Minuteurs permet de consulter les prochains événements et les alertes activées. Vérifie le fuseau et les horaires affichés.",
                "PV boss affiche un pourcentage compact à placer près de la barre de vie de la cible. Les limites de la valeur connue restent signalées.",
                "Les options de groupe du DPS permettent de limiter ou d’organiser les joueurs affichés. La disponibilité des membres dépend des données reçues."
            ],
            "Préparer l’écran",
            [
                "Garder les PV boss près de la cible, le DPS à gauche et le prochain minuteur dans un coin.",
                "Verrouiller ces fenêtres après placement ; masquer un module qui ne sert pas pendant l’activité."
            ],
            "Un horaire est une indication de préparation. Vérifie toujours l’événement dans le jeu avant de déplacer ton groupe."),
        new("alerts", "Autres outils", "Notifications et alertes de vérification",
            "AionLive peut prévenir pour les événements et pour une vérification visuelle détectée dans le jeu.",
            [
                "Paramètres → Alertes règle les sons et les notifications. Les notifications de guilde nécessitent le compte et les accès adaptés.",
                "L’alerte captcha prévient ; le captcha reste à remplir dans le jeu. Le message privé Discord demande un compte connecté et des MP autorisés.",
                "L’option de fermeture automatique d’AION à la détection est distincte : active-la seulement si tu veux qu’elle déconnecte le jeu.",
                "Le bouton de test des alertes sert à vérifier la configuration. Le tutoriel, lui, ne joue aucun son et n’envoie aucun MP."
            ],
            "Choisir ses alertes",
            [
                "Notification de sortie → consulter l’événement → décider de s’inscrire.",
                "Alerte de vérification → retourner dans le jeu et traiter la demande affichée."
            ],
            "Le volume du captcha et celui des minuteurs se règlent séparément. Couper un son ne remplace pas la désactivation de toutes les alertes."),
        new("settings", "Pour continuer", "Réglages, assistance et mises à jour",
            "Les paramètres regroupent l’affichage, les fenêtres, le combat, les alertes, la capture, le compte et l’assistance.",
            [
                "Personnalise l’opacité, l’échelle, les couleurs, les raccourcis et les mesures. Verrouille les panneaux une fois le placement terminé.",
                "Assistance → Réparer AionLive vérifie le moteur local en conservant les réglages. Consulte ou exporte un diagnostic si une donnée reste absente.",
                "Les mises à jour remplacent les fichiers du programme en conservant le profil. Ferme AionLive quand le remplacement le demande.",
                "Réinitialiser efface les données locales indiquées dans sa confirmation. La désinstallation peut proposer de les supprimer ; lis ce choix avant de valider."
            ],
            "En cas de difficulté",
            [
                "Une valeur manque → vérifier la capture et le panneau du jeu → consulter le diagnostic → réparer si nécessaire.",
                "Paramètres → Assistance → Revoir le tutoriel permet de retrouver cette présentation après le déblocage."
            ],
            "Terminer ce tutoriel n’active pas une capture spéciale. Il ne modifie ni tes comptes, ni tes options de sécurité, ni tes réglages de combat."),
        new("ready", "C’est prêt", "Tu peux maintenant ouvrir AionLive",
            "Tu as parcouru les fonctions et les exemples. La validation ci-dessous débloque le logiciel sur ce profil Windows.",
            [
                "Commence par connecter ton personnage dans AION, puis vérifie son identité dans AionLive.",
                "Ouvre seulement les modules utiles, place-les et verrouille-les. Le radar liste les monstres proches et propose une boussole.",
                "Le mannequin garde tes résultats personnels. Vérifie toujours la destination avant de partager un bilan ou de gérer une sortie de guilde.",
                "La validation est conservée après les mises à jour. Le tutoriel reste accessible depuis Paramètres → Assistance."
            ],
            "Ta première configuration",
            [
                "1. Vérifier l’identité et la capture.  2. Placer et verrouiller le DPS.",
                "3. Ouvrir Radar ou Quotidien selon ton activité.  4. Connecter Obronex si tu veux les fonctions de compte et de guilde."
            ],
            "Clique sur Débloquer AionLive pour enregistrer la fin du parcours et ouvrir le logiciel.")
    ];
}
