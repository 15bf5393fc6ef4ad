/*
 * Holds a fixed lookup from GUID-formatted string keys to the strings
 * "GOOGLE_PLAY_ACHIEVEMENT_ID_01" through "GOOGLE_PLAY_ACHIEVEMENT_ID_60", sixty entries in all.
 * Callers read the shared static dictionary directly by key; the class has no methods.
 */
using System.Collections.Generic;

/// <summary>
/// As a static class it cannot be instantiated, and its single field is built once, when the type
/// is first used.
/// </summary>
public static class GooglePlayAchievementsIds
{
    /// <summary>
    /// The collection initializer calls Add for each pair, so a repeated key would throw
    /// ArgumentException during type initialisation, and every later access to the class would then
    /// fail with TypeInitializationException. Lookups use the default string comparer, which is
    /// ordinal and case-sensitive, so keys must match exactly, letter case included. Reading an
    /// absent key through the indexer throws KeyNotFoundException, whereas TryGetValue returns
    /// false. The field is public and mutable, so entries added or replaced at runtime are seen by
    /// every reader.
    /// </summary>
    public static Dictionary<string, string> ids = new Dictionary<string, string>()
    {
        { "34ac822f-576a-4cbe-8873-1d2506014695", "GOOGLE_PLAY_ACHIEVEMENT_ID_01" },
        { "7bd45b34-a7e2-4b7f-a19f-658fbad9794a", "GOOGLE_PLAY_ACHIEVEMENT_ID_02" },
        { "8bb3bab4-872a-4e33-9404-4c239f8dd27e", "GOOGLE_PLAY_ACHIEVEMENT_ID_03" },
        { "4eb984e0-7cbd-4b9d-974a-76bbce5d7e21", "GOOGLE_PLAY_ACHIEVEMENT_ID_04" },
        { "6c86904c-8db5-4310-9167-6cd459a268ae", "GOOGLE_PLAY_ACHIEVEMENT_ID_05" },
        { "9f7c7057-4bce-469b-b1ec-f458c0c7c640", "GOOGLE_PLAY_ACHIEVEMENT_ID_06" },
        { "51f9470b-ef02-49f0-a957-6e2374629d93", "GOOGLE_PLAY_ACHIEVEMENT_ID_07" },
        { "2e6b033c-8c6c-400e-abbe-a45703f77ee8", "GOOGLE_PLAY_ACHIEVEMENT_ID_08" },
        { "849e9749-3a7b-4205-bf83-5d9ade4e1574", "GOOGLE_PLAY_ACHIEVEMENT_ID_09" },
        { "0029c9e0-d745-4a21-b448-f1dabd53e3f4", "GOOGLE_PLAY_ACHIEVEMENT_ID_10" },
        { "6366259a-dfe3-444e-b6f9-e913a83c6442", "GOOGLE_PLAY_ACHIEVEMENT_ID_11" },
        { "b3b63b5a-87dd-4eab-b41d-a40d3fe3aa9c", "GOOGLE_PLAY_ACHIEVEMENT_ID_12" },
        { "dea31f74-eb92-4423-aa82-2a8acab5b669", "GOOGLE_PLAY_ACHIEVEMENT_ID_13" },
        { "6467475c-5e3c-49b6-8aa5-7fbff48556bd", "GOOGLE_PLAY_ACHIEVEMENT_ID_14" },
        { "6495977e-b081-4f37-a91c-c9e1ac49dad6", "GOOGLE_PLAY_ACHIEVEMENT_ID_15" },
        { "846180dc-9dba-4140-9169-3c376dbcae7a", "GOOGLE_PLAY_ACHIEVEMENT_ID_16" },
        { "c7d6ee49-9375-409d-9da8-c8b876d3296b", "GOOGLE_PLAY_ACHIEVEMENT_ID_17" },
        { "8d8d2dc7-6c76-484a-8258-75d3e565c3e6", "GOOGLE_PLAY_ACHIEVEMENT_ID_18" },
        { "f09d1573-61bd-4495-b036-c8da7e25667e", "GOOGLE_PLAY_ACHIEVEMENT_ID_19" },
        { "b852840e-d59c-4e1d-a444-ce735dfdd04b", "GOOGLE_PLAY_ACHIEVEMENT_ID_20" },
        { "e2350a5f-93a2-421b-8346-2327b94357e1", "GOOGLE_PLAY_ACHIEVEMENT_ID_21" },
        { "b4a78def-c4be-4dfb-9f91-4aedb1261286", "GOOGLE_PLAY_ACHIEVEMENT_ID_22" },
        { "039500e6-c88c-428b-8430-82d7ee0b2513", "GOOGLE_PLAY_ACHIEVEMENT_ID_23" },
        { "1900b991-3f5b-4c73-98ff-23436945152d", "GOOGLE_PLAY_ACHIEVEMENT_ID_24" },
        { "2456717f-12a8-42c8-a0bf-95ae183ce20a", "GOOGLE_PLAY_ACHIEVEMENT_ID_25" },
        { "2786bce5-acd4-47fc-a425-53c6ebf330b7", "GOOGLE_PLAY_ACHIEVEMENT_ID_26" },
        { "f75f203a-2666-4b30-b0c9-310216e512ae", "GOOGLE_PLAY_ACHIEVEMENT_ID_27" },
        { "63bfbdee-6f25-4932-ae8e-e04eadd55bf1", "GOOGLE_PLAY_ACHIEVEMENT_ID_28" },
        { "1179f5e7-608f-4453-8d8b-f3cc5534bffc", "GOOGLE_PLAY_ACHIEVEMENT_ID_29" },
        { "3ddf0320-0317-4422-847f-3ce55686a80c", "GOOGLE_PLAY_ACHIEVEMENT_ID_30" },
        { "65a70453-cbf4-4fa0-b8d7-0f76da8d8d0a", "GOOGLE_PLAY_ACHIEVEMENT_ID_31" },
        { "2428c03e-99c3-4577-acba-48b42f159775", "GOOGLE_PLAY_ACHIEVEMENT_ID_32" },
        { "010f3a89-4436-4601-8abf-f0c6f5172b2f", "GOOGLE_PLAY_ACHIEVEMENT_ID_33" },
        { "93c3c1f6-c677-425e-88ce-9cc5ff3ef3e6", "GOOGLE_PLAY_ACHIEVEMENT_ID_34" },
        { "4a26603d-c383-4682-bc77-e1f446259af2", "GOOGLE_PLAY_ACHIEVEMENT_ID_35" },
        { "842c9ca5-97f7-49d1-8bcf-7aadd779e5a4", "GOOGLE_PLAY_ACHIEVEMENT_ID_36" },
        { "6430722a-b088-4103-98c3-6022d8a692a3", "GOOGLE_PLAY_ACHIEVEMENT_ID_37" },
        { "2a0a351c-bd5e-41f1-8b8c-f24f429568c7", "GOOGLE_PLAY_ACHIEVEMENT_ID_38" },
        { "442755c2-c555-4697-a27e-16074122cd9e", "GOOGLE_PLAY_ACHIEVEMENT_ID_39" },
        { "b04f760b-019e-40ce-b71b-63c79878a923", "GOOGLE_PLAY_ACHIEVEMENT_ID_40" },
        { "9ed4668b-119d-4ee6-a78d-08dfb6a80178", "GOOGLE_PLAY_ACHIEVEMENT_ID_41" },
        { "3fce4e7f-70ec-46af-adae-a37843e08188", "GOOGLE_PLAY_ACHIEVEMENT_ID_42" },
        { "f1f32e6f-1add-49aa-9d97-0e5f77f747ac", "GOOGLE_PLAY_ACHIEVEMENT_ID_43" },
        { "d24d800f-bcbf-4301-819b-1b663a9f20f3", "GOOGLE_PLAY_ACHIEVEMENT_ID_44" },
        { "eeabe877-c68b-4201-9371-d4cc7cd3a169", "GOOGLE_PLAY_ACHIEVEMENT_ID_45" },
        { "cd0c4b4c-ac8c-4471-ae18-43854a349ebd", "GOOGLE_PLAY_ACHIEVEMENT_ID_46" },
        { "b2186f53-3d7b-435e-ae8f-c879d64f8a0e", "GOOGLE_PLAY_ACHIEVEMENT_ID_47" },
        { "969af798-40a4-403e-a9bd-aa877753608e", "GOOGLE_PLAY_ACHIEVEMENT_ID_48" },
        { "69ed7688-9622-4f87-a42d-6bf73f801786", "GOOGLE_PLAY_ACHIEVEMENT_ID_49" },
        { "0cbbe8b9-804d-4b1d-8bde-3d497a08e381", "GOOGLE_PLAY_ACHIEVEMENT_ID_50" },
        { "8ab71c25-c4a8-4e7e-8bd5-775b1e94aacf", "GOOGLE_PLAY_ACHIEVEMENT_ID_51" },
        { "67c2bd77-744c-4ca1-8788-c3ef61ac41f1", "GOOGLE_PLAY_ACHIEVEMENT_ID_52" },
        { "79165f8f-1326-4817-97d4-035af39c946a", "GOOGLE_PLAY_ACHIEVEMENT_ID_53" },
        { "49c8e476-825b-410e-b7be-b375c811a965", "GOOGLE_PLAY_ACHIEVEMENT_ID_54" },
        { "f047d37a-76c3-4067-bb90-35ec5e240b08", "GOOGLE_PLAY_ACHIEVEMENT_ID_55" },
        { "1f434aad-8f1a-423c-9c34-7d2a23d4376c", "GOOGLE_PLAY_ACHIEVEMENT_ID_56" },
        { "90af79e2-1834-455d-95ae-20762f346e3e", "GOOGLE_PLAY_ACHIEVEMENT_ID_57" },
        { "2c085fa1-2f14-4277-baf3-557d1e867672", "GOOGLE_PLAY_ACHIEVEMENT_ID_58" },
        { "e97f27fd-32b8-4f51-9e0a-5c254b1301c6", "GOOGLE_PLAY_ACHIEVEMENT_ID_59" },
        { "c4534efb-f243-4b0a-a581-7bbed3e0bc09", "GOOGLE_PLAY_ACHIEVEMENT_ID_60" },
    };
}
