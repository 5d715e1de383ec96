/*
 * Bundles a published meet's identifier, its publishing password and its public address into one
 * immutable value.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace PelneNo.Publisher;

internal sealed record MeetReceipt(string MeetId, string PublishingPassword, string PublicUrl);
