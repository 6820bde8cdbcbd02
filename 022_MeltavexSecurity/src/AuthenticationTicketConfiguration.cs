/*
 * Maps the ticket type onto the shared.vw_authentication_tickets view as a keyless entity. EF Core
 * can query the rows but never tracks or saves them.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Meltavex.Security.Data.Internal;

namespace Meltavex.Security;
internal class AuthenticationTicketConfiguration : IEntityTypeConfiguration<AuthenticationTicket>
{
   public void Configure(EntityTypeBuilder<AuthenticationTicket> builder)
   {
      builder.ToView("vw_authentication_tickets", "shared")
         .HasNoKey();

      builder.Property(at => at.AuthenticationTicketID).HasColumnName("authentication_ticket_id").HasColumnType("uuid").IsRequired();
      builder.Property(at => at.SessionID).HasColumnName("session_id").HasColumnType("uuid").IsRequired();
      // The ExpirationUTC property reads the view's expiration column, whose timestamp type has no
      // time zone.
      builder.Property(at => at.ExpirationUTC).HasColumnName("expiration").HasColumnType("timestamp").IsRequired();
   }
}
