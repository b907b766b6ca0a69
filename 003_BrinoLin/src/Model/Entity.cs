/*
 * Base for persisted entities, giving each one an integer primary key.
 */
using System.ComponentModel.DataAnnotations;

namespace BrinoLin.Model
{
  public class Entity
  {
    [Key]
    public int Id { get; set; }
  }
}
