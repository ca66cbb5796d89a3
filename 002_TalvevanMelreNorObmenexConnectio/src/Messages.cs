namespace Talvevan.MelreNor.Obmenex.Connection
{
}
