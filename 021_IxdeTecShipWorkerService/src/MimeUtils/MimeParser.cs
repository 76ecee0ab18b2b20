/*
 * Maps each MIME entity of a message file to byte offsets and type details. MimeKit's parser
 * raises begin and end events during one parse. The handlers build a tree of MimeOffsets keyed by
 * entity, recording where headers start, where the body starts and where the entity ends. Each
 * embedded message is written to memory and parsed again recursively. Its offsets are shifted by
 * the containing entity's body start and hung under that entity. All passes are then merged into
 * one dictionary.
 */
using DotNext.Collections.Generic;
using MimeKit;

namespace IxdeTec.Ship.Worker.Service.MimeUtils;

/// <summary>
/// HeaderStart is where headers begin, Start where the body begins, and End where the entity ends.
/// Children and Parent link the tree. BodyNumber is the entity's place in its own parse pass.
/// </summary>
public class MimeOffsets
{
   public long BodyPartId { get; set; } = 0;
   public int BodyNumber { get; set; } = 0;
   public long HeaderStart { get; set; }
   public long Start { get; set; }
   public long End { get; set; } = 0;
   public List<MimeOffsets> Children { get; } = new();
   public MimeBasicType MimeBasic { get; set; }
   public MimeCharset CharSet { get; set; }
   public MimeEncoding Encoding { get; set; }
   public MimeOffsets? Parent { get; set; }
}

public static class MimeUtils
{
   public static async Task<Dictionary<MimeEntity, MimeOffsets>> GetMimeOffsets(string fileName, CancellationToken cancellationToken)
   {
      await using var stream = File.OpenRead(fileName);
      var offsets = await GetMimeOffsetRecursive(stream, 0, 0, null, cancellationToken);
      return offsets;
   }

   /// <summary>
   /// start is added to every entity offset recorded in this pass. parent and end apply only to the
   /// root entity of an embedded message, which gets them as its parent and end.
   /// </summary>
   private static async Task<Dictionary<MimeEntity, MimeOffsets>> GetMimeOffsetRecursive(Stream stream, long start, long end, MimeOffsets? parent, CancellationToken cancellationToken)
   {
      var messages = new Dictionary<MimeMessage, MimeOffsets>();
      Dictionary<MimeEntity, MimeOffsets> entities = [];
      MimeOffsets? messageOffsets = null;
      var parser = new MimeParser(stream);

      parser.MimeMessageBegin += (sender, args) =>
      {
         var offsets = new MimeOffsets
         {
            HeaderStart = args.BeginOffset,
         };

         // Only messages nested inside an entity are kept for the recursive pass below.
         // entities[args.Parent] relies on the containing entity having begun first.
         if (args.Parent != null)
         {
            var parentOffsets = entities[args.Parent];
            offsets.Parent = parentOffsets;
            messages.Add(args.Message, offsets);
         }
         else
         {
            messageOffsets = offsets;
         }
      };

      parser.MimeMessageEnd += (sender, args) =>
      {
         if (messages.TryGetValue(args.Message, out var offset))
         {
            // The parser's position at the end event, shifted by start, or EndOffset when the
            // sender is not a MimeParser.
            offset.End = start + (sender is MimeParser mp ? mp.Position : args.EndOffset);
         }
      };

      parser.MimeEntityBegin += (sender, args) =>
      {
         var offsets = new MimeOffsets
         {
            HeaderStart = start + args.BeginOffset,
            MimeBasic = MimeEnumParser.GetBasicMimeType(args.Entity.ContentType.MimeType),
            CharSet = MimeEnumParser.GetMimeCharset(args.Entity.ContentType.Charset),

         };

         if (args.Entity is MimePart part)
         {
            offsets.Encoding = MimeEnumParser.GetEncoding(part.ContentTransferEncoding);
         }
         else
         {
            // Needs to be something else than 7BIT and 8BIT.
            offsets.Encoding = MimeEncoding.ENC_X_TOKEN;
         }

         if (args.Parent != null && entities.TryGetValue(args.Parent, out var offsetValue))
         {
            offsetValue.Children.Add(offsets);
            offsets.Parent = offsetValue;
         }
         else if (args.Parent == null && parent != null)
         {
            parent.Children.Add(offsets);
            offsets.Parent = parent;
            offsets.End = end;
         }

         entities.Add(args.Entity, offsets);
      };

      parser.MimeEntityEnd += (sender, args) =>
      {
         var offsets = entities[args.Entity];
         // A preset End is kept, so an embedded root keeps the outer pass's end instead of a
         // position in the rewritten copy.
         if (offsets.End == 0)
         {
            offsets.End = start + (sender is MimeParser mp ? mp.Position : args.EndOffset);
         }

         // Body start is the header end shifted by start. For example, start 1200 and
         // HeadersEndOffset 80 give Start 1280.
         offsets.Start = start + args.HeadersEndOffset;
      };

      // This parsing is needed to iterate to the end of the message.
      var m = await parser.ParseMessageAsync(cancellationToken);

      // Numbering follows the dictionary's enumeration order and restarts at 0 in each recursive
      // pass.
      var bodyNumber = 0;

      foreach (var (entity, offset) in entities)
      {

         offset.BodyNumber = bodyNumber;
         bodyNumber++;
         Serilog.Log.Logger.Verbose("Start: {Start}", offset.Start);
         Serilog.Log.Logger.Verbose("End: {End}", offset.End);
         Serilog.Log.Logger.Verbose("HeadersEndOffset: {HeaderStart}", offset.HeaderStart);
         Serilog.Log.Logger.Verbose("MimeBasic: {MimeBasic}", offset.MimeBasic);
         Serilog.Log.Logger.Verbose("CharSet: {CharSet}", offset.CharSet);
         Serilog.Log.Logger.Verbose("Encoding: {Encoding}", offset.Encoding);
         Serilog.Log.Logger.Verbose("BodyNumber: {BodyNumber}", offset.BodyNumber);
         Serilog.Log.Logger.Verbose("Children count: {ChildrenCount}", offset.Children.Count);
         Serilog.Log.Logger.Verbose("Parent: {HasParent}", offset.Parent != null ? "Yes" : "No");
      }

      foreach (var (message, val) in messages)
      {
         // Each embedded message is serialized again and parsed as its own stream. Its offsets are
         // shifted by its containing entity's body start, or 0 without a parent.
         await using var memoryStream = new MemoryStream();
         await message.WriteToAsync(memoryStream, cancellationToken);
         memoryStream.Position = 0;

         var messageOffset = (await GetMimeOffsetRecursive(memoryStream, val.Parent?.Start ?? 0, val.End, val.Parent, cancellationToken));
         // Merges the nested pass into this one, so the caller gets one flat map covering every
         // level.
         entities.AddAll<KeyValuePair<MimeEntity, MimeOffsets>>(messageOffset);
      }

      return entities;
   }
}
