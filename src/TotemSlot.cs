/*
 * A slot that holds a totem, using GenericSlot's occupant-based freeness unchanged.
 */
using UnityEngine;

public class TotemSlot : GenericSlot {
}
