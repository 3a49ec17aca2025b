// Stand-in du backend Supabase du launcher : voir Serveur.cs.
Supabase.Serveur.Construire(args).Run();
